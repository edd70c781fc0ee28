using System.Runtime.CompilerServices;

// The console host creates the internal event listener (ServiceLibraryMessageSolder); the tests
// reach the internal Configuration.Create.
[assembly: InternalsVisibleTo("Lorrator.MODTCPInterfaceService")]
[assembly: InternalsVisibleTo("Lorrator.Tests")]
