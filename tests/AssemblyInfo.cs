using Xunit;

// The module keeps static singletons (CallCenter, EventManager, ATLoaderServices): run tests in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
