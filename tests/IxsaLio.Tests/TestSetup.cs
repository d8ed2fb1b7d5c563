using Xunit;

// The program keeps its state in one data folder, the registry and static fields, so the test
// classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
