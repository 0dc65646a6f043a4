using Xunit;

// Several tests share the database that OTTER_POSTGRES_CONNECTION_STRING names.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
