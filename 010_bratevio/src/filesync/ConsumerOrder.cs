namespace bratevio.filesync
{
    /// <summary>
    /// Priority of a queued sync job, stored as l_order in k_sync_task; higher runs first: a
    /// change seen by a watcher, then a retried error, then the compare's jobs.
    /// </summary>
    public enum ConsumerOrder
    {
        DefaultOrder = 0,
        TryErrorOrder = 1,
        WatcherOrder = 2
    }
}
