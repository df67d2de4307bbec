/*
 * Runs the hooks of a file sync job for the Dokan drive, deciding whether a job goes ahead and
 * tidying up after it. OnNewJobBefore drops Continue jobs and carries out DeleteLocalFile jobs at
 * once by moving the local file to the recycle bin. OnExecuteUploadBefore screens a local file
 * before upload and hands back its data hash and server space node. OnExecuteDownloadBefore hands
 * back the same two values without screening. OnJobFinish acts only on upload and download jobs:
 * it releases server locks, refreshes local swap info, clears the wait-upload mark and caches, and
 * logs successful runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using bratevio.filesync;
using static bratevio.filesync.FileSyncDocument;

namespace bratevio.dokan
{
    class DokanFileJobCallback: FileJobExecuteEvent
    {

        /// <summary>
        /// 跳过动作
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public bool OnNewJobBefore(FileSyncDocument document)
        {
            // Returning false stops the job; only Continue and DeleteLocalFile are stopped here,
            // and every other type returns true.
            if (document.type.Equals(ConsumerType.Continue))//占位
            {
                return false;
            }
            else if(document.type.Equals(ConsumerType.DeleteLocalFile))
            {
                KLogs.info("删除至回收站-删除任务", document.local);
                // The delete is done right here, so false is returned to keep the queue from
                // running the job again.
                DokanIO.DeleteFileToRecycled(-1, document.local);
                return false;
            }
            return true;
        }

        public bool OnDoJobBefore(FileSyncDocument document)
        {
            return true;
        }

        public void OnJobFinish(FileSyncDocument document, FileJobResult result, object sender)
        {       
            // Any other job type finishes with no action at all.
            if (document.type.Equals(ConsumerType.UploadFile) ||
                document.type.Equals(ConsumerType.OnlyUploadFile) ||
                document.type.Equals(ConsumerType.DownloadFile) ||
                document.type.Equals(ConsumerType.OnlyDownloadFile))
            {

                if (result.Equals(FileJobResult.Fail))
                {
                    // 上传 
                    if (document.type.Equals(ConsumerType.UploadFile))
                    {           
                        if (sender != null && sender is Exception)
                        {
                            string msg = ((sender as Exception).Message);
                            // Only an UploadFile failure whose exception message contains
                            // "[Code=2]" unlocks the server node; other failures leave the lock in
                            // place.
                            if (msg != null && msg.IndexOf("[Code=2]") >= 0)
                            {
                                DokanFile.UnLockFile(document.space);
                            }
                        }
                    }
                    
                }
                if (result.Equals(FileJobResult.Ok) || result.Equals(FileJobResult.Skip))
                {
                    // The node is fetched again after the job, so the swap info reflects the
                    // server's current state; it may be null.
                    Spacenode SNODE = DokanFile.GetSpaceNode(document.space, true);
                    DokanIO.SetLocalSwapInfo(document.local, SNODE);
                    if (document.type.Equals(ConsumerType.UploadFile) ||
                                document.type.Equals(ConsumerType.OnlyUploadFile))
                    {
                        if (SNODE != null)
                        {
                            // 同步任务解锁&清理本地缓存
                            if (SNODE.lockuser != null
                                && SNODE.lockuser.Length > 0
                                && SNODE.lockuser
                                    .Equals(KabalaSession.getAccesskeyUserId()))
                            {
                                // 解锁文件
                                DokanFile.UnLockFile(document.space);
                            }

                            // 清理锁定标记
                            DokanWritelog.setFileWaitUpload(document.local, false);
                        }
                        else
                        {
                            KLogs.info("上传完毕-服务器节点不存在", result, document.ToString(), KJsonTools.ObjectToJson(sender));
                        }
                    }
                    // Runs for both Ok and Skip on all four job types.
                    DokanFile.CleanFileCache(document.space);
                }
                
                if (result.Equals(FileJobResult.Ok))
                {
                    // A sender that is not a dictionary becomes null through the "as" cast before
                    // its hash is read.
                    FileExecLogs.AddExecLogs(document, KJsonTools.getValue((sender as Dictionary<string, object>), "datahash")); 
                    if (document.type.Equals(ConsumerType.UploadFile))
                    {
                        DokanIO.UploadedClearCache(document.space, true);
                    }  
                }


            }
        }
        
        /// <summary>
        /// Returns false to skip the upload; every early exit leaves datahash empty and snode null.
        /// The checks run in order: private area, outside the work directory, empty file, Office
        /// lock file.
        /// </summary>
        public bool OnExecuteUploadBefore(FileSyncDocument document, bool strict, out string datahash, out Spacenode snode)
        {
            datahash = "";
            snode = null;
            long flen = KFileTools.getFileSize(document.local);

            // 隐私区文件绕过
            if (KStringTools.eq(KFileTools.getParentPath(document.local), DokanPath.GetDokanWorkDirectory()))
            {
                return false;
            }

            // 不在工作目录的文件跳过
            if (!DokanPath.InDokanWorkDirectory(document.local))
            {
                return false;
            }
            
            // 零字节文件跳过
            if (flen <= 0)
            {
                KLogs.info("跳过空文件上传 ", document.ToString());
                return false;
            }

            // Office临时锁文件跳过
            if (flen < 1024 && System.Text.RegularExpressions.Regex.IsMatch(
                KFileTools.getName(document.local), pattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
          
                datahash = DokanIO.GetFileDatahash(document.local);
                snode = DokanFile.GetSpaceNode(document.space, true);
                KLogs.info("OnExecuteUploadBefore-检测", document.local, document.space, KFileTools.isReadonly(document.local));
                // 检查是否可以上传
                if (KFileTools.isReadonly(document.local))
                {
                    UploadObject uploadObject = null;
                    try
                    {
                        KLogs.info("OnExecuteUploadBefore-检测能否上传", document.local, document.space);

                        // The flag after the null argument is true when the server has no node for
                        // this space yet.
                        uploadObject = KabalaSpace.askupload(document.space, datahash,
                            KFileTools.getFileSize(document.local), -1,
                            86400, null, null == snode ? true : false, true , "");

                        KLogs.info("OnExecuteUploadBefore-检测能否上传结果", document.local, uploadObject);
                    }
                    catch (Exception exp)
                    {
                        KLogs.error(exp, document.local, document.space );
                        // 锁检测
                        if (KParam.Driver_UploadedClean
                            && !DokanWritelog.FileIsUsed(document.local))
                        {
                            DokanIO.DeleteFileToRecycled(-1, document.local);
                        }

                        return false;
                    } 
                }
            
            return true;
        }

        public bool OnExecuteDownloadBefore(FileSyncDocument document, out string datahash, out Spacenode snode)
        {
            // Downloads are never screened; this always returns true.
            datahash = DokanIO.GetFileDatahash(document.local);
            snode = DokanFile.GetSpaceNode(document.space, true);
            return true;
        }

        /// <summary>
        /// Matches names that start with "~$" and end in a Word, Excel or PowerPoint extension.
        /// </summary>
        private static String pattern = "^~\\$.*\\.(docx|doc|xls|xlsx|ppt|pptx)$";

        public DokanFileJobCallback()
        {
        }
    }
}
