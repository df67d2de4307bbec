namespace bratevio.filesync
{
    /// <summary>
    /// What a sync job does. The numbers are stored (k_sync_task, k_sync_errors, k_exec_logs) and
    /// DownloadFile is 7 as the SDK's KabalaDownload.ConsumerType_DownloadFile has it. Continue is
    /// the compare's placeholder for a file that needs nothing; Conflict and DeleteLocalFile are
    /// the drive's.
    /// </summary>
    public enum ConsumerType
    {
        Continue = 0,
        UploadFile = 1,
        OnlyUploadFile = 2,
        CreateDir = 3,
        RenameFile = 4,
        RenameDir = 5,
        MoveFile = 6,
        DownloadFile = 7,
        OnlyDownloadFile = 8,
        Conflict = 9,
        DeleteLocalFile = 10
    }
}
