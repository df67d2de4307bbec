using System.Runtime.CompilerServices;

// The tests (tests/kabala.Tests) reach the program's internal classes, the sync compare among them.
[assembly: InternalsVisibleTo("kabala.Tests")]
// The Dokan driver's stand-in (stubs/dokan) builds the drive's file system from its internal classes.
[assembly: InternalsVisibleTo("dokanhost")]
