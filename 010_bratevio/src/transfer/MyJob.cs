using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using bratevio.filesync;

namespace bratevio.transfer
{
    /// <summary>
    /// One queued sync document as FileJob runs it on its scheduler: FileExecute does the work
    /// through the document's owner (FileJob.GetJobCallback), and the main page's transfer list
    /// follows it (MainWindowInvoke: added when queued, transferring when it starts, its progress,
    /// finished).
    /// </summary>
    public class MyJob
    {
        private FileSyncDocument document;
        private KabalaUploader.ProgressEventReportDelegate progressDelegate;

        public MyJob(FileSyncDocument document, KabalaUploader.ProgressEventReportDelegate progressDelegate)
        {
            this.document = document;
            this.progressDelegate = progressDelegate;
            MainWindowInvoke.AddTransfer(document.id, KFileTools.getFileSize(document.local), document.local, document.space, KGlobal.parseConsumerType(((int)document.type).ToString()));
        }

        public void execute()
        {
            MainWindowInvoke.MoveToTransferring(document.id);
            FileExecute.execute(document, FileJob.GetJobCallback(document), (sender, args) =>
            {
                progressDelegate(sender, args);
                MainWindowInvoke.RefreshThransferData(document.id, args.dataread, args.getPercent(), args.speed);
            });
            MainWindowInvoke.FinishTransfer(document.id);
        }
    }
}
