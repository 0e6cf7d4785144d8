// MidaDex's log queue is one static queue per process: hosts under test must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
