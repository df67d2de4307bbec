namespace bratevio.filesync
{
    /// <summary>
    /// A file's sync state as FileSyncStatus keeps it (the overlay icons ask for it by name).
    /// </summary>
    public enum FileStatus
    {
        uploaded,
        uploading,
        waitupload,
        conflict
    }
}
