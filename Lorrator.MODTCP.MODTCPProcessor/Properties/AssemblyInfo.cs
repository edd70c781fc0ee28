using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Lorrator.Tests")]
