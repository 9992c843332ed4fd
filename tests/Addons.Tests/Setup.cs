// The pack, the core and the engine keep static state, as in the game: all tests share one start
// (Host.Start) and run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
