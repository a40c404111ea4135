using Xunit;

// The engine, the service and their stand-ins keep process-wide state (RAS connections, log workers, per-user
// contexts, fake tools being written and started), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
