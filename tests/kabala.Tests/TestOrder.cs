using Xunit;

// The programs under test share process-wide names (IPC ports bratevio0/kwindeamon0, the SDK's one
// session): the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
