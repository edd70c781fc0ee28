using System.Runtime.CompilerServices;

// The tests reach the host's command line handling.
[assembly: InternalsVisibleTo("Lorrator.Tests")]
