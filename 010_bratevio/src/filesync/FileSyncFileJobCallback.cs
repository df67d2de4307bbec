using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;

namespace bratevio.filesync
{
    /// <summary>
    /// The jobs of the sync folders (FileJob.GetJobCallback), the counterpart of the drive's
    /// DokanFileJobCallback: uploads show as waiting, then uploading (FileSyncStatus); a done job
    /// goes to the sync log (FileExecLogs) with the hash both sides now have, a failed one to the
    /// error log (FileErrorTask), which the main page's error count follows.
    /// </summary>
    public class FileSyncFileJobCallback : FileJobExecuteEvent
    {
        public FileSyncFileJobCallback()
        {
        }

        /// <summary>
        /// Continue, the compare's placeholder for a file that is the same on both sides, is not
        /// queued; its hash is kept as exchanged, so a later local delete is not taken for a file
        /// never seen here (FileSyncCompare.GetFileCompareConsumer).
        /// </summary>
        public bool OnNewJobBefore(FileSyncDocument document)
        {
            if (document.type.Equals(ConsumerType.Continue))
            {
                FileExecLogs.RenewSwapDatahash(document.local);
                return false;
            }
            if (isUpload(document))
            {
                FileSyncStatus.AddOrUpdate(document.local, FileStatus.waitupload);
            }
            return true;
        }

        public bool OnDoJobBefore(FileSyncDocument document)
        {
            if (isUpload(document))
            {
                FileSyncStatus.AddOrUpdate(document.local, FileStatus.uploading);
            }
            return true;
        }

        public void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender)
        {
            FileSyncStatus.RemoveStatus(document.local);
            if (result.Equals(FileJobResult.Ok))
            {
                string datahash = KJsonTools.getValue(sender as Dictionary<string, object>, "datahash");
                FileExecLogs.AddExecLogs(document, datahash);
                FileExecLogs.SetLastSwapDatahash(document.local, datahash);
                FileErrorTask.removeDocumentError(document);
            }
            else if (result.Equals(FileJobResult.Fail))
            {
                FileErrorTask.AddErrorTask(document, sender is Exception ? (sender as Exception).Message : "");
                MainWindowInvoke.FreshTransErrorCount(FileErrorTask.Count());
            }
        }

        /// <summary>
        /// Nothing is sent when the cloud file has this content already, nor, for a two-way upload
        /// (strict), when the content is one of its older versions: the cloud copy is newer (the full
        /// node, which carries the versions).
        /// </summary>
        public bool OnExecuteUploadBefore(FileSyncDocument document, bool strict, out string datahash, out Spacenode snode)
        {
            datahash = FileSyncInfo.getMd5ForDatabaseOrFile(document.local);
            snode = KabalaSpace.getnode(document.space);
            if (snode != null && (datahash.Equals(snode.datahash, StringComparison.CurrentCultureIgnoreCase)
                || strict && FileSyncCompare.isHistoryVersionMd5(datahash, snode.versions)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The hash given on is the cloud file's, the one the local file has once downloaded; a
        /// file gone from the cloud is not downloaded.
        /// </summary>
        public bool OnExecuteDownloadBefore(FileSyncDocument document, out string datahash, out Spacenode snode)
        {
            snode = KabalaSpace.getnode(document.space, true);
            datahash = snode == null ? "" : snode.datahash;
            return snode != null;
        }

        private static bool isUpload(FileSyncDocument document)
        {
            return document.type.Equals(ConsumerType.UploadFile) || document.type.Equals(ConsumerType.OnlyUploadFile);
        }
    }
}
