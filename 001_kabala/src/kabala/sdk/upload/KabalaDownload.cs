/*
 * Downloads a remote file into a temporary "<path>.kabala" file beside the target. When a retry
 * follows a failed attempt, it resumes from the bytes already written. After a complete download,
 * an existing target is renamed to a timestamped backup, the temporary file is renamed into place,
 * and the backup is moved to a backup directory. download returns one of the status constants,
 * which ParseErrorMessage turns into localized text, and throws on failure. Progress goes through
 * onProgress to the delegate given to download, and setStop lets another caller abort between
 * chunks.
 */
using System;
using System.IO;
using com.zalsalio.kabala.commons;
using kabala.sdk;

namespace kabala.sdk.upload
{
	///
	/// <summary>
	/// Download file task
	/// </summary>
	public class KabalaDownload
	{
		public static int DOWNLOAD_EXIST = 10;
		public static int DOWNLOAD_DEFAULT = 40;
		public static int DOWNLOAD_ABORT = 50;
		public static int ConsumerType_DownloadFile = 7;
		
		/// <summary>
		/// DOWNLOAD_DEFAULT, the success code, maps to an empty string; any value other than the
		/// three constants gets the generic download error text.
		/// </summary>
		public static String ParseErrorMessage(int download)
		{
			if (download == DOWNLOAD_DEFAULT)
			{
				return "";
			}
            if (download == DOWNLOAD_EXIST)
            {
                return commons.KLanguage.getValue("e.1041");// "The file already exists";
            }
            if (download == DOWNLOAD_ABORT)
            {
                return commons.KLanguage.getValue("e.1044");
            }
            return commons.KLanguage.getValue("e.filedownloaderr");// "File download error";
		}

        public event KabalaUploader.ProgressEventReportDelegate _reportDelegate;

        protected virtual void onProgress(long startTime, String speed, long dataread, long datasize)
        {
            if (_reportDelegate != null)
            {
                // The size is raised to at least 1, so the handler never receives a zero or
                // negative total.
                if (datasize <= 0) datasize = 1;
                ProgressEventArgs upEvt = new ProgressEventArgs(startTime, speed, dataread, datasize);
                _reportDelegate(this, upEvt);
            }
        }

        /// <summary>
        /// Checked once per chunk read. download never clears it, so after setStop(true), later
        /// downloads on this instance abort at their first chunk until setStop(false) is called.
        /// </summary>
        private bool isStop = false;

        public void setStop(bool isStop)
        {
            this.isStop = isStop;
        }

        public void pStream_BytesRead(object sender, ProgressStreamReportEventArgs args){
        }

        /// <summary>
        /// Time of the last progress report. It is static and so shared by every instance: reports
        /// from concurrent downloads throttle one another.
        /// </summary>
        private static long tempTime = 0;

        static commons.KLogger GetLogger() { return commons.KLogger.getLogger("updownlogs"); }

        /// <summary>
        /// Download file task
        /// @param localpath File save
        /// @param downloadUrl Download file url
        /// @param datasize File size
        /// @param reportDelegate Event
        /// @param overwrite cover file ?
        /// @param backdir backup directory
        /// </summary>
        /// <returns></returns>
        public int download(String localpath, String downloadUrl, long datasize, KabalaUploader.ProgressEventReportDelegate reportDelegate, int RetryCount, bool overwrite, String backdir)
        {
            GetLogger().kinfo("[下载文件]", localpath, downloadUrl, datasize, RetryCount, overwrite);

            // An existing target with overwrite false is left untouched and nothing is requested.
            if (KFileTools.isFile(localpath) && !overwrite)
            {
                GetLogger().kinfo("[下载文件]", "文件已存在其不需要覆盖,忽略本次下载.");
                return DOWNLOAD_EXIST;
            }
			
            // 临时文件名
            String tmpfilepath = localpath + ".kabala";
            // A temporary file left by an earlier call is discarded, so resuming only happens
            // between attempts within one call.
            if (KFileTools.isFile(tmpfilepath))
            {
                KFileTools.deleteFile(tmpfilepath);
            }
            // Computed once from the current time; for example, "/d/doc.txt" at 12345 gives
            // "/d/doc.txt.12345.kabala".
            String bakfilepath = localpath + "." + KTimeTools.GetUnixTime() + ".kabala";

			String fileName = KFileTools.getName(localpath);
            // Assigning the event field replaces any handlers added earlier; passing null turns
            // progress reporting off for this instance.
            _reportDelegate = reportDelegate;
			
			// 文件存储目录如果不存在则创建
            String dirpath = KFileTools.getParentPath(localpath);
            if (!KFileTools.isDir(dirpath))
            {
                KFileTools.createDirs(dirpath);
            }

			// 文件为0字节的空文件不需要下载
            if (datasize == 0)
            {
                // A zero size creates an empty target and reports success without any request or
                // backup.
                KFileTools.createEmptyFile(localpath);
                return DOWNLOAD_DEFAULT;
            }

            // With KParam.downencrypt set, the size the server reports replaces the caller's size
            // when it is 0 or more; a negative result keeps the caller's value.
            if (KParam.downencrypt)
            {
                long urlSize = KHttpClient.doGetSize(downloadUrl);
                GetLogger().kinfo("[下载文件] 下载地址声明大小 " + urlSize + ",文件约定大小:" + datasize);
                if (urlSize >= 0)
                {
                    datasize = urlSize;
                }
            }

			Exception err = null;
            int tryCount;
            // With RetryCount zero or less the loop never runs, and the size check after it
            // decides the outcome.
            for (tryCount = 1; tryCount <= RetryCount; tryCount++)
            {
				
				// 已下载文件大小
				long start = 0;
                if (KFileTools.isFile(tmpfilepath))
                {
                    // The resume offset is the length of the temporary file, so each retry
                    // continues where the previous attempt stopped.
                    start = KFileTools.getFileSize(tmpfilepath);
                }
                GetLogger().kinfo("[下载文件] 开始尝试第" + tryCount + "次下载，续传位置:" + start);

				// Nothing is left to fetch, so the loop ends without a request.
				if (start == datasize) // 已经下载成功
				{
					break;
				}

                FileStream pFileStream = null;
                Stream pRemoteStream = null;
				Exception threadex = null;
                ProgressStream pStream = null;

				try
				{
					// 请求远端
					pRemoteStream = KHttpClient.doDownload(downloadUrl, start);
					
					// 进度计算
                    long startTime = KTimeTools.getJavaLongTime();
                    long currentRead = 0;
					// Counts the bytes read in this attempt and reports speed and progress at most
					// once per 100 ms. The reported position includes the resumed bytes. For
					// example, 512000 bytes read in 1000 ms give 512000*1000/1000 = 512000 bytes
					// per second, formatted by KStringTools.formatSize with "/s", at position
					// start + 512000.
					ProgressStreamReportDelegate pdelegate = new ProgressStreamReportDelegate((object sender, ProgressStreamReportEventArgs args) =>
						{
							// 累加已读取(字节)
							currentRead += args.BytesMoved;
                            long etime = KTimeTools.getJavaLongTime();
                            if ((etime - tempTime) > 100)
                            {
                                long vtime = etime - startTime;
                                if (vtime <= 0)
                                {
                                    vtime = 1;
                                }
                                long speedlong = currentRead * 1000 / vtime;
                                onProgress(startTime, KStringTools.formatSize(speedlong) + "/s", start + currentRead, datasize);
                                tempTime = etime;
                            }
                            return;
						});
					// Sized to the bytes still expected, datasize - start.
					pStream = new ProgressStream(pRemoteStream, 0, datasize - start);
					pStream.BytesRead += pdelegate;
					
					
					// 续传文件追加模式
					if (start > 0)
					{
                        // Append mode keeps the resumed bytes. With start 0 the file is absent or
                        // empty, so OpenOrCreate writes from the beginning.
                        pFileStream = new FileStream(tmpfilepath, FileMode.Append);
					}
					else
					{
                        pFileStream = new FileStream(tmpfilepath, FileMode.OpenOrCreate);
					}
					

					// 读取远端数据到本地缓存文件
                    int downloadbuf = 1024 * 1024;// 1MB
                    byte[] buffer = new byte[downloadbuf];
					int length = 0;
					while ((length = pStream.Read(buffer, 0, buffer.Length)) != 0)
					{
						// The stop flag is checked after each read. Returning here still runs the
						// finally block, which closes the streams. The partial temporary file
						// stays on disk until the next call deletes it.
						if (isStop)
						{
							long currentSize = KFileTools.getFileSize(tmpfilepath);
							GetLogger().kinfo("[下载文件] 第" + tryCount + "次下载过程,外部终止.当前大小: " + currentSize + ",剩余:" + (datasize - currentSize));
							return DOWNLOAD_ABORT;
						}
						
						pFileStream.Write(buffer, 0, length);
					}
				}
                catch (Exception ex)
                {
                    // A failure is recorded rather than thrown, so the loop retries from whatever
                    // the temporary file now holds.
                    long currentSize = KFileTools.getFileSize(tmpfilepath);
                    GetLogger().kinfo("[下载文件] 第" + tryCount + "次下载失败,当前大小: " + currentSize + ",剩余:" + (datasize - currentSize));
                    
                    GetLogger().kerror(ex);
					
					threadex = ex;
					err = threadex;

                }
				finally
				{
                    // Each close has its own try, so a failure closing one stream still lets the
                    // others close.
                    try{ if (pRemoteStream != null) pRemoteStream.Close(); }catch(Exception ex){KLogs.error(ex);}
                    try{ if (pStream != null) pStream.Close(); }catch(Exception ex){KLogs.error(ex);}
                    try{ if (pFileStream != null) pFileStream.Close(); }catch(Exception ex){KLogs.error(ex);}
				}

                long finalSize = KFileTools.getFileSize(tmpfilepath);
                GetLogger().kinfo("[下载文件] 第" + tryCount + "次下载结束,当前大小: " + finalSize + ",剩余:" + (datasize - finalSize));
				// An attempt succeeds only when it raised nothing and the temporary file holds
				// exactly datasize bytes. A clean read that ended short is retried from the new
				// offset.
				if (threadex == null && KFileTools.getFileSize(tmpfilepath) == datasize)
				{
					// 成功下载文件
					err = null;
					break;
				}
                // The wait grows with each attempt, 4000 ms after the first and 6000 ms after the
                // second, and also runs after the last attempt.
                System.Threading.Thread.Sleep((tryCount+1)*2000);
            }
			
			// err holds the latest exception unless an attempt succeeded. After all attempts
			// tryCount is RetryCount + 1, so the message shows 4 when RetryCount is 3.
			if (err != null)
			{
				String msg = commons.KLanguage.getValue("e.downloaderr") + ":" + tryCount + ":" + fileName + "(" + KFileTools.getFileSize(tmpfilepath) + "/" + datasize + ")" + commons.KLanguage.getValue("e.errmsg") + ":" + err.Message;
				throw new Exception(msg);
			}
			
			// 成功下载才返回到临时文件
			if (KFileTools.getFileSize(tmpfilepath) == datasize)
			{
                // 保存文件,但是已经存在时重命名备份
                for (int i = 0; i < 5 && KFileTools.isFile(localpath); i++) // 备份
                {
                    // The existing target is renamed to the backup name, retrying up to five times
                    // 500 ms apart.
                    if (KFileTools.renameFile(localpath, KFileTools.getName(bakfilepath)))
                    {
						break;
					}
                    System.Threading.Thread.Sleep(500);
                } // for
                // If the target still exists, the download stops here and the finished temporary
                // file is left in place.
                if (KFileTools.isFile(localpath))
                {
                    throw new Exception(commons.KLanguage.getValue("e.1001") + ":" + KFileTools.getName(localpath));
                }

                for (int i = 0; i < 5 && KFileTools.isFile(tmpfilepath); i++)// 改名
                {
                    // The temporary file takes the target's name, retried up to five times 100 ms
                    // apart.
                    if (KFileTools.renameFile(tmpfilepath, fileName))
                    {
						break;
					}
                    System.Threading.Thread.Sleep(100);
                } // for

                if (!KFileTools.isFile(localpath))
                {
                    throw new Exception(String.Format(commons.KLanguage.getValue("e.1040"), KFileTools.getName(tmpfilepath)));
                }

                // 需要迁移备份
                try
                {
                    // Only a target that existed before has a backup. It goes to the given
                    // directory, or to a dated folder under KUserProfile.GetDeletedRecycled, with
                    // a time prefix such as "12345_doc.txt".
                    if (KFileTools.isFile(bakfilepath))
                    {
                        if (backdir == null || backdir.Length == 0)
                        {
                            backdir = commons.KUserProfile.GetDeletedRecycled() + "/" + KTimeTools.getDateString();
                        }
                        if (!KFileTools.isDir(backdir))
                        {
                            KFileTools.createDirs(backdir);
                        }

                        String backupfile = KFileTools.parsePath(backdir + "/" + KTimeTools.GetUnixTime() + "_" + fileName);
                        
                        KFileTools.moveFile(bakfilepath, backupfile);
                    }
                    
                }
                catch (Exception ex)
                {
                    // A backup failure is logged, but the download is still reported as
                    // successful.
                    GetLogger().kerror(ex);
                    GetLogger().kinfo("[下载文件]", "备份文件失败", ex.ToString());
                }
				
				GetLogger().kinfo("[下载文件]", "文件下载成功", localpath);
				return DOWNLOAD_DEFAULT;
			}
			
            // Reached when err is null but the sizes differ, for example when RetryCount is zero
            // or every attempt ended short without an exception. The temporary file is deleted so
            // the next call starts fresh.
            if (KFileTools.isFile(tmpfilepath))
            {
                KFileTools.deleteFile(tmpfilepath);
            }
            String msg1 = commons.KLanguage.getValue("e.downloaderr") + ":" + fileName + "(" + KFileTools.getFileSize(tmpfilepath) + "/" + datasize + ")";
            throw new Exception(msg1);
        }
	}

}
