// The Core's tests count Mir4G processes, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
