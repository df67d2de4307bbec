/*
 * Carries out one queued sync document against the remote space and reports what happened. The
 * public execute dispatches on document.type to a private handler, which returns a
 * FileExecuteResult pairing a FileJobResult with a sender payload: a metadata dictionary, true, an
 * exception or null. execute then does four steps in order: it reports a status to onReport, calls
 * evet.OnJobFinish, shows a tray balloon, and clears the DokanFile cache entries for the paths
 * involved. Any exception in these steps is caught and becomes a Fail result whose sender is the
 * exception. The final sender is handed back through the out parameter.
 */
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using bratevio.dokan;
using bratevio.filesync;
using System;
using System.Collections.Generic;
using System.Threading;
using static kabala.sdk.upload.KabalaUploader;

namespace bratevio
{
    /// <summary>
    /// 针对文档中的类型进行不同的处理
    /// 如上传文件,创建目录,移动目录,下载文件,重命名文件
    /// </summary>
    class FileExecute
    {
        private delegate void Callback(FileSyncDocument mydoc,FileJobResult result,Object execdata);
        
        /// <summary>
        /// Chooses a success or an error balloon from the document type and the result. It returns
        /// at once when document.showTray is false. MoveFile, and any type not listed below, shows
        /// nothing.
        /// </summary>
        private static void ShowTrayMessage(FileSyncDocument document, FileJobResult result,Object data)
        {
            if (!document.showTray)
            {
                return;
            }
            // Only the upload and download handlers put a dictionary here, keyed with the transfer
            // state under "result". A state equal to UPLOADRESULT_SKIP suppresses the balloon
            // whatever the result.
            if(data!=null && data is Dictionary<string, Object>)
            {
                Dictionary<string, Object> execdata = data as Dictionary<string, Object>;
                if (execdata.ContainsKey("result") && KStringTools.toInt(execdata["result"].ToString())==KabalaUploader.UPLOADRESULT_SKIP)
                {
                    return;
                }
            }
            if (document.type == ConsumerType.RenameFile)
            {
                if(result.Equals(FileJobResult.Ok))
                {
                    // Both rename branches name the last segment of destspace, the new path,
                    // rather than the source.
                    Tray.ShowSuccessInfo(KLanguage.getValue("k.title.rename"), KFileTools.getName(document.destspace));
                }
                else
                {
                    // The failure title is the action title joined to the k.failed text, so its
                    // wording depends on both language entries.
                    Tray.ShowErrorInfo(KLanguage.getValue("k.title.rename") + KLanguage.getValue("k.failed"), KFileTools.getName(document.destspace));
                }
                return;
            }
            if (document.type == ConsumerType.RenameDir)
            {
                if (result.Equals(FileJobResult.Ok))
                {
                    Tray.ShowSuccessInfo(KLanguage.getValue("k.title.dirrename"), KFileTools.getName(document.destspace));
                }
                else
                {
                    Tray.ShowErrorInfo(KLanguage.getValue("k.title.dirrename") + KLanguage.getValue("k.failed"), KFileTools.getName(document.destspace));
                }
                return;
            }
            if (document.type == ConsumerType.CreateDir)
            {
                if (result.Equals(FileJobResult.Ok))
                {
                    // Create-dir messages name the local path's last segment, not the space path.
                    Tray.ShowSuccessInfo(KLanguage.getValue("k.type.createdir"), KFileTools.getName(document.local));
                }
                else
                {
                    Tray.ShowErrorInfo(KLanguage.getValue("k.type.createdir") + KLanguage.getValue("k.failed"), KFileTools.getName(document.local));
                }
                return;
            }
            // Both download types share one rule: Ok shows the ready balloon, Skip shows nothing,
            // and any other result is an error.
            if (document.type == ConsumerType.DownloadFile || document.type == ConsumerType.OnlyDownloadFile)
            {
                if (result.Equals(FileJobResult.Ok))
                {
                    Tray.ShowSuccessInfo(KLanguage.getValue("k.downloadready"), KFileTools.getName(document.local));
                    return;
                }
                else if (!result.Equals(FileJobResult.Skip))
                {
                    //展示内容
                    String content = KFileTools.getName(document.local);
                    // Only a handler that failed with an exception passes one as data; its message
                    // is appended on a new line under the file name.
                    if (data != null && data is Exception)
                    {
                        content = content + "\r\n" + ((Exception)data).Message;
                    }
                    Tray.ShowErrorInfo(KLanguage.getValue("e.downloaderr"), content);
                }
                return;
            }
            // Both upload types share one rule: Ok shows success, Skip shows a balloon only for
            // large files, and anything else, including Retry, can show an error.
            if (document.type == ConsumerType.UploadFile || document.type== ConsumerType.OnlyUploadFile)
            {
                if (result.Equals(FileJobResult.Ok))
                {
                    Tray.ShowSuccessInfo(KLanguage.getValue("k.uploadok"), KFileTools.getName(document.space));
                    return;
                }
                else if (result.Equals(FileJobResult.Skip))
                {
                    // 文件大小进行限制
                    if(KParam.MaxFilembNotify> 0 && KFileTools.getFileSize(document.local) >= (KParam.MaxFilembNotify * 1024L * 1024L))
                    {
                        // Reached only when MaxFilembNotify is positive and the local file is at
                        // least that many MiB. For example, a value of 50 gives a threshold of 50
                        // * 1024 * 1024 = 52,428,800 bytes. The long literals keep the product
                        // from overflowing int.
                        Tray.ShowSuccessInfo(KLanguage.getValue("k.hitok"), KFileTools.getName(document.space));
                    }
                    return;
                }
                //展示内容
                String content = KFileTools.getName(document.space);
                // The file name comes from the space path here, while downloads use the local
                // path.
                if (data!=null && data is Exception)
                {
                    content = content +"\r\n"+ ((Exception)data).Message;
                }
                // 过滤掉工作目录的文件
                if (DokanPath.InDokanWorkDirectory(document.local) && content.IndexOf(KLanguage.getValue("e.fileused"))>=0)
                {
                    // A failure in the Dokan work directory whose text contains the localized
                    // e.fileused message is dropped without a balloon. This check only matches
                    // when the exception message holds that localized text.
                    return;
                }
                Tray.ShowErrorInfo(KLanguage.getValue("k.uploadfailed"), content);
            }
        }

        /// <summary>
        /// 针对任务的具体执行
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static FileJobResult execute(FileSyncDocument document, FileJobExecuteEvent evet, ProgressEventReportDelegate onReport)
        {
            // Convenience overload that runs the full path below and discards the out sender.
            Object sender = null;
            return execute(document, evet, onReport,out sender);
        }
        /// <summary>
        /// 针对任务的具体执行
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        public static FileJobResult execute(FileSyncDocument document,FileJobExecuteEvent evet, ProgressEventReportDelegate onReport,out Object sender)
        {
            // Logs entry and exit around the whole job. Both log lines use document.id, so one
            // job's lines can be matched.
            KLogs.info("FileExecute 执行开始", document.ToString());
            FileExecuteResult executeResult = null;
            try
            {
                // Each supported type maps to one handler. DownloadFile and OnlyDownloadFile share
                // the same call. UploadFile and OnlyUploadFile differ only in the strict flag,
                // true versus false, which is handed to OnExecuteUploadBefore.
                switch (document.type)
                {
                    case ConsumerType.RenameFile:
                        executeResult =  ExecuteForRenameSpaceFile(document);
                        break;
                    case ConsumerType.RenameDir:
                        executeResult = ExecuteForRenameSpaceDir(document);
                        break;
                    case ConsumerType.MoveFile:
                        executeResult = ExecuteForMoveFile(document);
                        break;
                    case ConsumerType.CreateDir:
                        executeResult = ExecuteForCreateSpaceDir(document);
                        break;
                    case ConsumerType.DownloadFile:
                        executeResult = ExecuteForDownload(document,evet, onReport);
                        break;
                    case ConsumerType.UploadFile:
                        executeResult = ExecuteForUpload(document, evet, true, onReport);
                        break;
                    case ConsumerType.OnlyDownloadFile:
                        executeResult = ExecuteForDownload(document, evet, onReport);
                        break;
                    case ConsumerType.OnlyUploadFile:
                        executeResult = ExecuteForUpload(document, evet, false, onReport);
                        break;
                }
                // A type with no case above leaves executeResult null. This throw moves it into
                // the catch, which records Fail with this exception as the sender.
                if (executeResult == null)
                {
                    throw new Exception("无法处理的操作:"+document.type);
                }
                //正常的话通知事件状态为Ok
                KLogs.info("FileExecute 事件处理信息 "+ executeResult.result, KJsonTools.ObjectToJson( executeResult.sender));
                ProgressEventArgs eventArgs = new ProgressEventArgs();
                // The status is true for Ok, Skip and Retry; only Fail reports false.
                eventArgs.setStatus(!executeResult.result.Equals(FileJobResult.Fail));
                if (onReport != null)
                {
                    // onReport receives the handler's sender, not the document, as its first
                    // argument.
                    onReport(executeResult.sender, eventArgs);
                }
                // The listener is told of the outcome before the tray balloon and the cache
                // cleanup run.
                evet.OnJobFinish(document, executeResult.result, executeResult.sender);

                ShowTrayMessage(document, executeResult.result, executeResult.sender);
                // Clears DokanFile cache entries for the paths the operation touched. Renames and
                // moves clear both source and destination. Create and both upload types clear only
                // the source space path. The download types clear nothing.
                switch (document.type)
                {
                    case ConsumerType.RenameFile:
                        DokanFile.CleanFileCache(document.space);
                        DokanFile.CleanFileCache(document.destspace);
                        break;
                    case ConsumerType.RenameDir:
                        DokanFile.CleanDirCache(document.space);
                        DokanFile.CleanDirCache(document.destspace);
                        break;
                    case ConsumerType.MoveFile:
                        DokanFile.CleanFileCache(document.space);
                        DokanFile.CleanFileCache(document.destspace);
                        break;
                    case ConsumerType.CreateDir:
                        DokanFile.CleanFileCache(document.space);
                        break;
                    case ConsumerType.UploadFile:
                        DokanFile.CleanFileCache(document.space);
                        break;
                    case ConsumerType.OnlyUploadFile:
                        DokanFile.CleanFileCache(document.space);
                        break;
                }
            }
            catch (Exception e)
            {
                // This catch can also run after a handler has returned, for example when
                // OnJobFinish throws. The same result object is then overwritten with Fail and the
                // exception, so a finished upload can still come back as Fail.
                if (executeResult == null)
                {
                    executeResult = new FileExecuteResult();
                }
                executeResult.result = FileJobResult.Fail;
                executeResult.sender = e;
                KLogs.info("FileExecute 执行异常", document.id);
                KLogs.error(e);
            }
            if (executeResult == null)
            {
                executeResult = new FileExecuteResult();
                executeResult.result = FileJobResult.Fail;
                executeResult.sender = new Exception("不支持的操作:" + document.type);
            }
            // The out sender is whatever the handler or the catch stored: a dictionary, true, an
            // exception or null.
            sender = executeResult.sender;
            KLogs.info("FileExecute 执行结束", document.id);
            return executeResult.result;
        }
        /// <summary>
        /// Pairs a handler's outcome with its payload. Every handler creates one and sets both
        /// properties before returning.
        /// </summary>
        private class FileExecuteResult
        {
            public FileJobResult result { get; set; }
            public object sender { get; set; }
        }


        /// <summary>
        /// 上传一个文件，针对目录不会有响应
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForUpload(FileSyncDocument document, FileJobExecuteEvent evet,bool strict, ProgressEventReportDelegate onReport)
        {
            // Returns Skip when the local path is not a file or the listener refuses. Otherwise it
            // obtains the MD5 and the remote node, may wait out a file lock, uploads, and maps the
            // uploader state to Ok, Skip or a thrown exception.
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            try
            {
                //本地文件有效检测
                if (!KFileTools.isFile(document.local))
                {
                    KLogs.info("ExecuteForUpload 执行上传-文件不存在", document.ToString());
                    result.result = FileJobResult.Skip;
                    return result;
                }

                string local = document.local;
                string spacepath = document.space;
                // 打包 spacenode 信息和 文件MD5值
                string filemd5 = "";
                Spacenode spacenode = null;
                if (evet != null)
                {
                    // With a listener, the listener supplies the MD5 and the remote node and may
                    // veto the upload; strict is passed through unchanged. Without a listener,
                    // both values are computed locally and getnode is called with true.
                    if (!evet.OnExecuteUploadBefore(document,strict, out filemd5, out spacenode)) {
                        KLogs.info("ExecuteForUpload 执行上传-外部不允许上传", document.ToString());
                        result.result = FileJobResult.Skip;
                        return result;
                    }
                }
                else
                {
                    filemd5 = KFileTools.getMD5(local);
                    spacenode = KabalaSpace.getnode(spacepath, true);
                }
                // 开始执行上传
                if (KParam.Driver_UploadedClean && DokanPath.InDokanWorkDirectory(document.local))
                {
                    //最大重试次数
                    for(int i=0;i<3; i++)
                    {
                        // Checks the lock up to three times, sleeping 2.5 s after each locked
                        // check. A locked file therefore delays this job by at most about 7.5 s
                        // before the final check below.
                        if (!KFileTools.isLocked(local))
                        {
                            break;
                        }
                        Thread.Sleep(2500);
                    }
                    // 如果任然被占用,进行重试
                    if (KFileTools.isLocked(local))
                    {
                        // The document is queued again through FileJob.addJob, and Retry is
                        // returned without any upload attempt.
                        FileJob.addJob(document);
                        result.result = FileJobResult.Retry;
                        return result;
                    }
                }
                // The returned state is an uploader code, compared against the UPLOADRESULT
                // constants below.
                int state = new KabalaUploader().upload(local, filemd5, spacepath, spacenode, null);
                // This dictionary becomes the sender. ShowTrayMessage reads its "result" entry,
                // and size and time are read from the local file after the upload.
                Dictionary<string, Object> data = new Dictionary<string, object>();
                data.Add("datahash", filemd5);
                data.Add("datasize", KFileTools.getFileSize(local));
                data.Add("datatime", KFileTools.getModifyTime(local));
                data.Add("result", state);
                if (state== KabalaUploader.UPLOADRESULT_HIT || state== KabalaUploader.UPLOADRESULT_DEFAULT)
                {
                    // HIT and DEFAULT both count as success.
                    result.result = FileJobResult.Ok;
                    result.sender = data;
                    // 工作文件，并且是已经上传的工作文件，执行清理操作
                    if (KParam.Driver_UploadedClean && DokanPath.InDokanWorkDirectory(local) && !DokanWritelog.FileIsUsed(local))
                    {
                        // Cleanup runs only when Driver_UploadedClean is set, the file lies in the
                        // Dokan work directory, and DokanWritelog does not report it as in use.
                        // The file then goes to the recycle area instead of staying in the work
                        // directory.
                        DokanIO.DeleteFileToRecycled(-1, local);
                    }
                }
                else if(state==KabalaUploader.UPLOADRESULT_SKIP || state==KabalaUploader.UPLOADRESULT_NOEXIST)
                {
                    // SKIP and NOEXIST both become Skip, and the same work-directory cleanup
                    // follows.
                    result.result = FileJobResult.Skip;
                    result.sender = data;
                    // 工作文件，并且是已经上传的工作文件，执行清理操作
                    if (KParam.Driver_UploadedClean && DokanPath.InDokanWorkDirectory(local) && !DokanWritelog.FileIsUsed(local))
                    {
                        DokanIO.DeleteFileToRecycled(-1, local);
                    }
                }
                else
                {
                    // Any other state is thrown as "[code]" plus the ParseErrorMessage text. The
                    // catch below turns it into Fail with the exception as the sender.
                    throw new Exception("["+state+"]"+ ParseErrorMessage(state));
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, "ExecuteForUpload", document.ToString());
                result.result = FileJobResult.Fail;
                result.sender = e;
            }
            return result;
        }

        /// <summary>
        /// 下载一个文件
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForDownload(FileSyncDocument document, FileJobExecuteEvent evet, ProgressEventReportDelegate onReport)
        {
            // Unlike upload, there is no local existence check and no lock wait. The result is Ok
            // unless something throws.
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            try
            {
                string local = document.local;
                string spacepath = document.space;
                // 打包 spacenode 信息和 文件MD5值
                string filemd5 = "";
                Spacenode spacenode = null;
                if (evet != null)
                {
                    // A listener veto returns Skip with a null sender, so the tray shows nothing
                    // for it.
                    if (!evet.OnExecuteDownloadBefore(document, out filemd5, out spacenode))
                    {
                        result.result = FileJobResult.Skip;
                        return result;
                    }
                }
                else
                {
                    // Without a listener, the MD5 is taken from the existing local file, before
                    // the download replaces it.
                    filemd5 = KFileTools.getMD5(local);
                    spacenode = KabalaSpace.getnode(spacepath, true);
                }
                // Asks the space for a download URL, then downloads into local using the node's
                // datasize. A null spacenode here raises an exception that lands in the catch as
                // Fail.
                string url = KabalaSpace.askdownload(spacepath).url;
                int state = new KabalaDownload().download(local, url, spacenode.datasize, onReport,3,true,Util.getRecycleDir());
                Dictionary<string, Object> data = new Dictionary<string, object>();
                // Size and time are read after the download, while datahash is the value obtained
                // before it.
                data.Add("datasize", KFileTools.getFileSize(local));
                data.Add("datatime", KFileTools.getModifyTime(local));
                data.Add("datahash",filemd5);
                data.Add("result", state);
                // The download state is recorded in the dictionary but does not affect the result.
                result.result = FileJobResult.Ok;
                result.sender = data;
            }
            catch (Exception e)
            {
                KLogs.error(e, document.ToString());
                result.result = FileJobResult.Fail;
                result.sender = e;
            }
            return result;
        }

        /// <summary>
        /// 在服务器创建一个目录
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForCreateSpaceDir(FileSyncDocument document)
        {
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            string spacepath = document.space;
            try
            {
                // mkdir is called only when getnode finds no node. An existing node of either kind
                // still returns Ok.
                Spacenode spacenode = KabalaSpace.getnode(spacepath);
                Dictionary<string, Object> data = new Dictionary<string, object>();
                if(spacenode==null)
                {
                    // 远程文件不存在才创建目录
                    data.Add("needLog", "true");
                    KabalaSpace.mkdir(spacepath);
                }
                result.result = FileJobResult.Ok;
                // The sender is true rather than a dictionary, so the UPLOADRESULT_SKIP check in
                // ShowTrayMessage never applies to it.
                result.sender = true;
            }
            catch(Exception e)
            {
                KLogs.error(e);
                result.result = FileJobResult.Fail;
                result.sender = e;
            }
            return result;
        }

        /// <summary>
        /// 重命名一个文件
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForRenameSpaceFile(FileSyncDocument document)
        {
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            string spacepath = document.space;
            string dstpath = document.destspace;
            try
            {
                Spacenode spacenode = KabalaSpace.getnode(spacepath);
                Dictionary<string, Object> data = new Dictionary<string, object>();
                // Renames only when the source exists and is a file. A missing node, or a
                // directory, still returns Ok without calling rename.
                if (spacenode!=null && spacenode.isfile)
                {
                    data.Add("needLog", "true");
                    // Only the last segment of destspace, from KStringTools.PathName, is passed to
                    // rename along with the full source path.
                    string name = KStringTools.PathName(dstpath);
                    KabalaSpace.rename(spacepath, name, null);
                }
                result.result = FileJobResult.Ok;
                result.sender = true;
            }
            catch(Exception ex)
            {
                KLogs.error(ex, "重命名目录失败!", "spacepath=" + spacepath, "destspacepath=" + dstpath);
                result.result = FileJobResult.Fail;
                // The sender is null on failure here, while create, move and upload failures carry
                // the exception.
                result.sender = null;
            }
            return result;
        }

        /// <summary>
        /// 重命名一个目录
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForRenameSpaceDir(FileSyncDocument document)
        {
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            string spacepath = document.space;
            string dstpath = document.destspace;
            try
            {
                Spacenode spacenode = KabalaSpace.getnode(spacepath);
                Dictionary<string, Object> data = new Dictionary<string, object>();
                // The mirror of the file rename: it acts only on an existing directory node.
                // Otherwise it logs and still returns Ok.
                if (spacenode!=null && !spacenode.isfile)
                {
                    data.Add("needLog", "true");
                    string name = KStringTools.PathName(dstpath);
                    // As with files, only the new last segment is passed to rename.
                    KabalaSpace.rename(spacepath, name, null);
                }
                else
                {
                    KLogs.info("重命名目录", "云端不存在或是文件", spacepath, dstpath);
                }
                result.result = FileJobResult.Ok;
                result.sender = true;
            }
            catch (Exception ex)
            {
                KLogs.error(ex, "重命名云端目录失败!", "spacepath=" + spacepath, "destspacepath=" + dstpath);
                result.result = FileJobResult.Fail;
                result.sender = null;
            }
            return result;
        }

        /// <summary>
        /// 移动一个文件
        /// </summary>
        /// <param name="document"></param>
        /// <returns></returns>
        private static FileExecuteResult ExecuteForMoveFile(FileSyncDocument document)
        {
            FileExecuteResult result = new FileExecuteResult();
            result.sender = null;
            // 获取 空间地址
            string spacepath = document.space;
            // 获取 空间目标地址
            string dstpath = document.destspace;
            try
            {
                // 获取执行前源文件信息
                Spacenode srcfileinfo = KabalaSpace.getnode(spacepath);
                Dictionary<string, Object> data = new Dictionary<string, object>();
                // Moves only an existing file node. It uses the batch moves call with one-element
                // source and target lists.
                if (srcfileinfo!=null && srcfileinfo.isfile) {
                    List<string> spacepaths = new List<string>();
                    spacepaths.Add(spacepath);
                    List<string> dstspacepaths = new List<string>();
                    dstspacepaths.Add(dstpath);
                    KabalaSpace.moves(spacepaths, dstspacepaths);
                    data.Add("needLog", "true");
                }
                else
                {
                    KLogs.info("移动同步", "云端文件不存在或是目录", spacepath, dstpath);
                }
                // Ok is returned even when nothing was moved because the node was missing or was a
                // directory.
                result.result = FileJobResult.Ok;
                result.sender = true; 
            }
            catch(Exception e)
            {
                KLogs.error(e,"移动云端文件失败!","spacepath="+ spacepath,"destspacepath="+ dstpath);
                result.result = FileJobResult.Fail;
                result.sender = e;
            }
            return result;
        }
    }
}
