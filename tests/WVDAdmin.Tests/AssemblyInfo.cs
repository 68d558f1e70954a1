using Xunit;

// The program keeps its state in static members of WVD (AzRes, RegKeyPath, naming mode): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
