using Xunit;

// the stand-ins are process-wide (one device file, one frame clock): tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]
