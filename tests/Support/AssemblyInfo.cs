using Xunit;

// The store licence and the storage folders are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
