using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("IxnoLia.Tests")]
