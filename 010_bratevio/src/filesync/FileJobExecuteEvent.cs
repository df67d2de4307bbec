using kabala.sdk.bean;

namespace bratevio.filesync
{
    /// <summary>
    /// The owner of a sync job (FileJob.GetJobCallback): the drive's work folder
    /// (DokanFileJobCallback) or a sync folder (FileSyncFileJobCallback). FileJob asks it before a
    /// job is queued and before it runs; FileExecute asks it before an upload or a download (false
    /// skips the transfer; it gives the file's hash and the cloud node) and tells it the result.
    /// </summary>
    public interface FileJobExecuteEvent
    {
        bool OnNewJobBefore(FileSyncDocument document);

        bool OnDoJobBefore(FileSyncDocument document);

        void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender);

        bool OnExecuteUploadBefore(FileSyncDocument document, bool strict, out string datahash, out Spacenode snode);

        bool OnExecuteDownloadBefore(FileSyncDocument document, out string datahash, out Spacenode snode);
    }
}
