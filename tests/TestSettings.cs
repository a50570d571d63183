using Xunit;

// The server's tests share one process-wide database setting (DBResource) and the machine's MariaDB:
// they run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
