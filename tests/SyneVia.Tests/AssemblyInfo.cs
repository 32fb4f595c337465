// One program runs at a time (the core's lock allows one host per machine), so test collections
// run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
