using Xunit;

// The field map, the default consumer and the log are process-wide in the native library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
