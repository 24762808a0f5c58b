using System.Runtime.CompilerServices;

// The tests parse the update helper's command line through its own (internal) classes.
[assembly: InternalsVisibleTo("IxnoLia.Tests")]
