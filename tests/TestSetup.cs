using Xunit;

// The tests share one data folder (the media sessions, settings.json, the installed files), so
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
