using Xunit;

// Sessions run a modal Windows Forms loop on the calling thread: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
