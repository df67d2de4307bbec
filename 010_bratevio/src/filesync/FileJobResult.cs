namespace bratevio.filesync
{
    /// <summary>
    /// How a sync job ended (FileExecute.execute): Ok done, Fail failed (the sender carries the
    /// exception), Skip nothing to do, Retry queued again for later.
    /// </summary>
    public enum FileJobResult
    {
        Ok,
        Fail,
        Skip,
        Retry
    }
}
