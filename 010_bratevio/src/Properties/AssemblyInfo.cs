using System.Runtime.CompilerServices;

// The tests (tests/kabala.Tests) reach the program's internal classes, the sync compare among them.
[assembly: InternalsVisibleTo("kabala.Tests")]
