using Xunit;

// The tests share the stand-ins and the settings of the service.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
