// The stand-ins keep the game world, the clock and the working directory (the preferences file)
// in static state, as the host's process does; tests run one at a time so they don't share it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
