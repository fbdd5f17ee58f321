global using Data;
using Xunit;

// The Unity stand-in's player loop and the game's event buses are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
