using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("TaskRunner.Tests")]
