using System;
using System.Collections.Generic;
using System.IO;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;

namespace kabala.sdk.upload
{
	/// <summary>
	/// Upload file task: kaskupload, then each missing data part (kexchangeupload gives its URL,
	/// the bytes go there by PUT, or as the multipart part "file"), then ksubmitupload. A retry
	/// keeps the uptoken and sends only the parts kqueryuploaded does not list; an uptoken the
	/// server no longer knows starts again with kaskupload.
	/// </summary>
	public class KabalaUploader
	{
		public delegate void ProgressEventReportDelegate(object sender, ProgressEventArgs args);

		/// <summary>
		/// Return codes of upload: 40 uploaded, 20 the server already held the data (nothing
		/// sent), 10 skipped because the remote node has the local MD5, 60 the local file is gone.
		/// Failures throw.
		/// </summary>
		public static int UPLOADRESULT_DEFAULT = 40;
		public static int UPLOADRESULT_HIT = 20;
		public static int UPLOADRESULT_SKIP = 10;
		public static int UPLOADRESULT_NOEXIST = 60;

		// Part size asked for (5 MiB) and life of the uptoken (one day).
		private static long CHUNKSIZE = 5 * 1024 * 1024;
		private static int EXPIREDSECOND = 86400;

		public static bool successed(int result)
		{
			return result == UPLOADRESULT_DEFAULT || result == UPLOADRESULT_HIT || result == UPLOADRESULT_SKIP;
		}

		/// <summary>
		/// Maps an upload result to a localized message; the successful ones give "".
		/// </summary>
		public static String ParseErrorMessage(int upload)
		{
			if (successed(upload))
			{
				return "";
			}
			if (upload == UPLOADRESULT_NOEXIST)
			{
				return commons.KLanguage.getValue("e.1042");// "The local file does not exist"
			}
			return commons.KLanguage.getValue("e.1008");// "Upload error"
		}

		static commons.KLogger GetLogger() { return commons.KLogger.getLogger("updownlogs"); }

		private ProgressEventReportDelegate _reportDelegate;
		private long tempTime = 0;

		public int upload(String localpath, String filemd5, String spacepath, ProgressEventReportDelegate report)
		{
			return upload(localpath, filemd5, spacepath, true, null, 3, report);
		}

		public int upload(String localpath, String filemd5, String spacepath, Spacenode remoteNode, ProgressEventReportDelegate report)
		{
			return upload(localpath, filemd5, spacepath, true, remoteNode, 3, report);
		}

		/// <summary>
		/// Upload file task
		/// @param filemd5 MD5 of the local file; null or "" computes it
		/// @param iscreateversion true: the data becomes a new version; false: it replaces the latest
		/// @param remoteNode the node at spacepath as the caller knows it (null: unknown or none);
		///        the same MD5 there skips the upload
		/// @param retry tries (at least one); the last failure is thrown
		/// </summary>
		public int upload(String localpath, String filemd5, String spacepath, bool iscreateversion, Spacenode remoteNode, int retry, ProgressEventReportDelegate report)
		{
			GetLogger().kinfo("[上传文件]", localpath, spacepath, filemd5, retry);
			if (!KFileTools.isFile(localpath))
			{
				GetLogger().kinfo("[上传文件]", "本地文件不存在", localpath);
				return UPLOADRESULT_NOEXIST;
			}
			if (filemd5 == null || filemd5.Length == 0)
			{
				filemd5 = KFileTools.getMD5(localpath);
			}
			if (remoteNode != null && filemd5.Equals(remoteNode.datahash, StringComparison.OrdinalIgnoreCase))
			{
				GetLogger().kinfo("[上传文件]", "远程文件相同,忽略本次上传", spacepath);
				return UPLOADRESULT_SKIP;
			}
			_reportDelegate = report;

			UploadObject up = null;
			for (int tryCount = 1; ; tryCount++)
			{
				try
				{
					return uploadOnce(localpath, filemd5, spacepath, iscreateversion, ref up);
				}
				catch (Exception ex)
				{
					GetLogger().kinfo("[上传文件] 第" + tryCount + "次上传失败", localpath, spacepath);
					GetLogger().kerror(ex);
					if (tryCount >= retry)
					{
						throw;
					}
				}
				System.Threading.Thread.Sleep((tryCount + 1) * 2000);
			}
		}

		private int uploadOnce(String localpath, String filemd5, String spacepath, bool iscreateversion, ref UploadObject up)
		{
			long filesize = KFileTools.getFileSize(localpath);
			List<Updata> stored = null;
			if (up != null)
			{
				try
				{
					stored = KabalaSpace.queryuploaded(spacepath, up.uptoken);
				}
				catch (Exception ex)
				{
					// The server dropped or expired the uptoken: ask again.
					GetLogger().kerror(ex);
					up = null;
				}
			}
			if (up == null)
			{
				up = KabalaSpace.askupload(spacepath, filemd5, filesize, CHUNKSIZE, EXPIREDSECOND, "", true, iscreateversion, "");
				stored = new List<Updata>();
			}
			long startTime = KTimeTools.getJavaLongTime();

			if ("hit".Equals(up.upmethod))
			{
				submit(spacepath, up.uptoken, iscreateversion);
				up = null;
				onProgress(startTime, "", filesize, filesize, true);
				GetLogger().kinfo("[上传文件]", "秒传成功", spacepath);
				return UPLOADRESULT_HIT;
			}

			int parts = (int)KStringTools.toLong(up.partnumber);
			long partsize = KStringTools.toLong(up.partmaxsize);
			HashSet<long> done = new HashSet<long>();
			long sent = 0;
			foreach (Updata d in stored)
			{
				done.Add(d.partnumber);
				sent += d.partsize;
			}
			long resumed = sent;
			for (int i = 1; i <= parts; i++)
			{
				if (done.Contains(i))
				{
					continue;
				}
				UploadObject part = KabalaSpace.exchangeupload(spacepath, up.uptoken, i, "");
				long size = KStringTools.toLong(part.partmaxsize);
				ProgressStream pStream = new ProgressStream(new FileStream(localpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), (i - 1) * partsize, size);
				pStream.BytesRead += (object sender, ProgressStreamReportEventArgs args) =>
				{
					sent += args.BytesMoved;
					long etime = KTimeTools.getJavaLongTime();
					if ((etime - tempTime) > 100)
					{
						long vtime = etime - startTime;
						if (vtime <= 0)
						{
							vtime = 1;
						}
						onProgress(startTime, KStringTools.formatSize((sent - resumed) * 1000 / vtime) + "/s", sent, filesize, false);
						tempTime = etime;
					}
				};
				try
				{
					KHttpResponse response;
					if ("put".Equals(part.upmethod, StringComparison.OrdinalIgnoreCase))
					{
						response = KHttpClient.doPutStream(part.httpurl, part.httpheaders, pStream);
					}
					else
					{
						response = KHttpClient.doUploadMutilform(part.httpurl, "POST", part.httpheaders, part.httpmultiforms, pStream, KParam.Http_ConnectionTimeout, KParam.Http_ReadTimeout);
					}
					// An error code in the reply throws here.
					ResponseJSON.toData<Updata>(response.getResponseString());
				}
				finally
				{
					pStream.Close();
				}
				GetLogger().kinfo("[上传文件] 分片上传完成 " + i + "/" + parts, spacepath);
			}

			submit(spacepath, up.uptoken, iscreateversion);
			up = null;
			onProgress(startTime, "", filesize, filesize, true);
			GetLogger().kinfo("[上传文件]", "文件上传成功", localpath, spacepath);
			return UPLOADRESULT_DEFAULT;
		}

		private static void submit(String spacepath, String uptoken, bool iscreateversion)
		{
			if (!KabalaSpace.submitupload(spacepath, uptoken, true, iscreateversion))
			{
				throw new Exception("ksubmitupload: empty reply, " + spacepath);
			}
		}

		private void onProgress(long startTime, String speed, long dataread, long datasize, bool isOver)
		{
			if (_reportDelegate != null)
			{
				// At least 1, so listeners that divide by datasize never divide by zero.
				if (datasize <= 0) datasize = 1;
				ProgressEventArgs upEvt = new ProgressEventArgs(startTime, speed, isOver ? datasize : dataread, datasize);
				if (isOver)
				{
					upEvt.setStatus(true);
				}
				_reportDelegate(this, upEvt);
			}
		}
	}
}
