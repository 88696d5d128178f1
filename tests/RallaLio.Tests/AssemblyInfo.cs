// The real-time audio, screen and UI tests share one display and the machine's timing, so the
// collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
