using Xunit;

// The plug-in keeps static state (DataMigrationInfo, the resolver's provider, the agent), so tests
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
