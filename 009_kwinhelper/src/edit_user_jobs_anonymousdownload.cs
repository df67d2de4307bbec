/*
 * Downloads files and folders from a server API into a local folder, and bundles JSON-envelope
 * parsing and general file, process and URL helpers. AnonymousDownloadJobImpl.start() first
 * counts: it resolves each chosen path, walks folders through AnonymousApi.listdir, and collects
 * file entries, folder paths and a byte total. It then queues one AnonymousDownloadJob per file on
 * a named KThreadPool, and each queued job calls back into start(node) on a pool thread. Those
 * threads share jobStat, the byte counters and the conflict choice, guarded by syncRoot and
 * conflictLock. Callers poll stat() and steer the job through pause, cancel, running and
 * handleError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using commons;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using kabala.sdk.bean;
using PdfiumViewer;
using System.Diagnostics;
using kabala.ui;
using kabala.sdk.upload;
using kabala.sdk.components;
using System.Threading;
using System.Dynamic;
using System.Text;
using System.Web;


namespace kwinhelper
{
	//下载文件夹任务
	public class AnonymousDownloadJobImpl : JobInterface
	{
		/// <summary>
		/// Address that every AnonymousApi request posts to.
		/// </summary>
		private string api = "";
		private string[] serverpathArray;			//多选下载
		/// <summary>
		/// Parent of the first chosen path; it is cut from each server path to form the local
		/// relative path.
		/// </summary>
		private string serverFolder = "";			//下载模式：Folder
		private string localFolder = "";			//下载模式：Folder
		
		/// <summary>
		/// Each entry is [server path, size as a decimal string].
		/// </summary>
		private List<string[]> serverpaths = new List<string[]>();		//文件
		private List<string> serverfolders = new List<string>();		//文件夹
		
		private JobStat jobStat;
		/// <summary>
		/// Set once the user ticks remember in the conflict dialog; after that, isSkip is reused
		/// without asking again.
		/// </summary>
		private bool isContinue = false;
		private bool isSkip = true;
		/// <summary>
		/// Bytes of files already finished, whether downloaded or skipped; downloadsize holds bytes
		/// read of the file in progress.
		/// </summary>
		private long currentsize = 0;
		private long downloadsize = 0;
		private long totalsize = 0;
		/// <summary>
		/// Guards the result lists, currentsize and downloadsize as written by pool threads in
		/// addResult and in the error path.
		/// </summary>
		private readonly object syncRoot = new object();
		/// <summary>
		/// Serializes the conflict dialog, so at most one pool thread shows it at a time.
		/// </summary>
		private readonly object conflictLock = new object();
		private System.Windows.Forms.Form showForm = null;
		
		/// <summary>
		/// Keyed by lower-cased server path; start() looks up each queued file's node here.
		/// </summary>
		private Dictionary<string, Spacenode> ServerNodes = new Dictionary<string, Spacenode>();
		/// <summary>
		/// Pool name under which queued and running jobs are counted; getWaitSize and isJobOver
		/// query it.
		/// </summary>
		private string PoolName = "pool_ShareOpenDownloadJob";
		private int ThreadCount = KParam.JobThreadCount;
		
		public AnonymousDownloadJobImpl(string api, string localFolder, string[] serverpathArray)
		{
			this.api = api;
			this.localFolder = localFolder;
			this.serverpathArray = serverpathArray;
			// With no paths, serverFolder stays empty and the whole server path becomes the
			// relative local path.
			if (serverpathArray != null && serverpathArray.Length > 0)
			{
				this.serverFolder = KFileTools.getParentPath(serverpathArray[0]);
			}
			//
			jobStat = new JobStat();
			jobStat.title = commons.KLanguage.getValue("k.title.download");
			jobStat.status = JobStatus.running;
			jobStat.successDatas = new List<string[]>();
			jobStat.errorDatas = new List<string[]>();
			jobStat.skipDatas = new List<string[]>();
		}

		public void countFile()
		{
			if (serverpathArray != null && serverpathArray.Length > 0)
			{
				Spacenode node = null;
				for (int i = 0; i < serverpathArray.Length; i++)
				{
					node = AnonymousApi.getnode(api, serverpathArray[i], true);
					if (node != null)
					{
						this.addNode( ServerNodes, node);
						if (node.isfile)
						{
							string[] info = new string[2];
							info[0] = node.path;
							info[1] = node.datasize.ToString();
							serverpaths.Add(info);
							this.totalsize += node.datasize;
						}
						else
						{
							//下载文件夹
							this.getAllFiles( node.path);	
							this.serverfolders.Add(node.path);
						}
					}
					else
					{
						// Not found or not asked: an error of the job, which handleError asks again.
						this.jobStat.errorDatas.Add(new string[]{serverpathArray[i], commons.KLanguage.getValue("e.filedownloaderr"), "", "0", ""});
					}
				}
			}
		}
		
		public int getWaitSize()
		{
			Dictionary<string, int> stat = KThreadPool.stat(PoolName);
			if (stat != null && stat.ContainsKey("todoCount"))
			{
				return stat["todoCount"];
			}
			return 0;
		}
		
		/// <summary>
		/// True when nothing is queued or running; a missing stat counts as 0 for both.
		/// </summary>
		public bool isJobOver()
		{
			int todoCount = 0;
			int doingCount = 0;
			Dictionary<string, int> stat = KThreadPool.stat(PoolName);
			if (stat != null && stat.ContainsKey("doingCount"))
			{
				doingCount = stat["doingCount"];
			}
			if (stat != null && stat.ContainsKey("todoCount"))
			{
				todoCount = stat["todoCount"];
			}
			return (doingCount + todoCount) == 0;
		}

		/// <summary>
		/// Depth-first walk; a null or empty listing adds nothing, and a failed request throws from
		/// listdir up through countFile to the caller of start.
		/// </summary>
		public void getAllFiles(string dirpath){
			List<Spacenode> nodelist = AnonymousApi.listdir(api, dirpath, true);
			if (nodelist != null && nodelist.Count > 0)
			{
				foreach (Spacenode node in nodelist)
				{
					this.addNode( ServerNodes, node);
					if (node.isfile)
					{	
						string[] info = new string[2];
						info[0] = node.path;
						info[1] = node.datasize.ToString();
						this.serverpaths.Add(info);
						this.totalsize += node.datasize;
					}
					else
					{
						//文件夹下载：递归下载
						getAllFiles(node.path);
						serverfolders.Add(node.path);
					}
				}
			}
		}
		
		//将node 放进 ServerNodes 中
		private void addNode(Dictionary<string, Spacenode> ServerNodes, Spacenode node) {
			string path = node.path.ToLower();
			if (ServerNodes.ContainsKey(path)) {
				ServerNodes.Remove(path);
			}
			ServerNodes.Add(path, node);
		}
		
		public void start()
		{
			// Shows the counting label in the source field while countFile runs.
			this.jobStat.srcpath = commons.KLanguage.getValue("k.job.count");
			this.countFile();
			KThreadPool.create(PoolName, this.ThreadCount);
			// Ascending by size, so small files are queued first: sizes 500, 20 and 3000 queue as
			// 20, 500, 3000.
			this.serverpaths.Sort(delegate(string[] data, string[] data1) {
				return KStringTools.toLong( data[1] ).CompareTo(KStringTools.toLong( data1[1] ));
			});
			for (int i = 0; i < this.serverpaths.Count; i++)
			{
				try
				{
					while (jobStat.status == JobStatus.pause)
					{
						Thread.Sleep(1000);
					}
					// Cancel turns into exit and stops queuing the remaining files.
					if (jobStat.status == JobStatus.cancel)
					{
						jobStat.status = JobStatus.exit;
						return;
					}
					// Back-pressure: with ThreadCount 4, queuing waits while more than 8 jobs
					// wait.
					while (getWaitSize() > this.ThreadCount * 2)
					{
						Thread.Sleep(200);
					}
					// Every path in serverpaths came from a node passed to addNode, so the
					// lower-cased key is present.
					KThreadPool.newJob(this.PoolName, new AnonymousDownloadJob(this, ServerNodes[this.serverpaths[i][0].ToLower()]));
				}
				catch (Exception e)
				{
					KLogs.error(e);
				}
			}
			string localpath = "";
			//创建所有空的serverfolders
			for (int j = 0; j < this.serverfolders.Count; j++)
			{
				try
				{
					// Also creates folders that hold no files. With serverFolder "/a", folder
					// "/a/b/c" and localFolder "D:/x", the result is "D:/x/b/c"; folders outside
					// serverFolder or with a ".." segment are passed over.
					if (this.serverfolders[j].StartsWith(serverFolder) && !hasParentSegment(this.serverfolders[j].Substring(serverFolder.Length)))
					{
						localpath = localFolder + this.serverfolders[j].Substring(serverFolder.Length);
						if (!KFileTools.isDir(localpath))
						{
							KFileTools.createDirs(localpath);
						}
					}
				}
				catch (Exception e)
				{
					KLogs.error(e);
				}			
			}
			// Blocks until the pool has drained before reporting the result.
			while (!this.isJobOver())
			{
				Thread.Sleep(500);
			}
			jobStat.status = JobStatus.over;
			// Failures are left in errorDatas for handleError to retry.
			if (this.jobStat.errorDatas != null && this.jobStat.errorDatas.Count > 0)
			{
				//弹出Error，然后手动退出
				Tray.error(commons.KLanguage.getValue("e.1006"));
			}
			else
			{
				Tray.ShowSuccessInfo(commons.KLanguage.getValue("k.downloadready"));
			}
		}
		
		/// <summary>
		/// Per-file worker, called from a pool thread or from handleError.
		/// </summary>
		public void start(Spacenode node)
		{
			string localpath = "";
			if (node == null)
			{
				return;
			}
			this.downloadsize = 0L;
			string serverpath = node.path;
			try
			{
				// Example: serverFolder "/a" and node path "/a/b.txt" give "/b.txt".
				string relpath = serverpath.Substring(serverFolder.Length);
				if (hasParentSegment(relpath))
				{
					throw new Exception("路径无效：" + serverpath);
				}
				localpath = KFileTools.parsePath(this.localFolder + relpath);
				this.jobStat.srcpath = serverpath;
				this.jobStat.destpath = localpath;
				this.setCurrentProgress(0L, node.datasize, "0M/s");
				if (KFileTools.isFile(localpath))
				{
					// A local file whose MD5 matches the server hash, compared ignoring case, is
					// counted as skipped without asking.
					if (KFileTools.getMD5(localpath).Equals(node.datahash, StringComparison.CurrentCultureIgnoreCase))
					{
						this.addResult(this.jobStat.skipDatas, new string[]{serverpath, localpath}, node.datasize);
						return;
					}
					bool skip;
					lock (this.conflictLock)
					{
						// The first thread to meet a conflict decides; with remember ticked, later
						// conflicts reuse that choice.
						if (!this.isContinue)
						{
							ProcessMsgForm form2 = new ProcessMsgForm(commons.KLanguage.getValue("k.conflictremind"), commons.KLanguage.getValue("e.fileexit"), "/icon/retry.png", commons.KLanguage.getValue("k.buton.skip"), "/icon/copyfornewversion.png", commons.KLanguage.getValue("k.button.overwrite"));
							TopForm form = new TopForm(form2);
							if (this.showForm != null)
							{
								form.ShowDialog(this.showForm);
							}
							else
							{
								form.ShowDialog();
							}
							if (form2.isRemenberMe())
							{
								this.isContinue = true;
							}
							// Only a Yes result overwrites; any other result skips.
							this.isSkip = (form2.DialogResult != DialogResult.Yes);
							form.Dispose();
						}
						skip = this.isSkip;
					}
					if (skip)
					{
						this.addResult(this.jobStat.skipDatas, new string[]{serverpath, localpath}, node.datasize);
						return;
					}
				}
				// Feeds live byte counts into downloadsize and the current progress text.
				KabalaUploader.ProgressEventReportDelegate progressEventReportDelegate = delegate(object sender, ProgressEventArgs args)
				{
					this.setCurrentProgress(args.dataread, args.datasize, args.speed);
				};
				Download download = AnonymousApi.askdownload(api, serverpath);
				new KabalaDownload().download(localpath, download.url, node.datasize, progressEventReportDelegate, 3, true, null);
				this.addResult(this.jobStat.successDatas, new string[]{serverpath, localpath}, node.datasize);
			}
			catch (Exception e)
			{
				KLogs.error(e);
				lock (this.syncRoot)
				{
					// Row layout is [server path, message, local path, size, hash]; handleError
					// reads only the first column.
					this.jobStat.errorDatas.Add(new string[]{serverpath, e.Message, localpath, node.datasize.ToString(), node.datahash});
				}
			}
		}
		
		//相对路径中是否含有上级目录（..）
		private static bool hasParentSegment(string relpath)
		{
			if (relpath == null)
			{
				return false;
			}
			foreach (string part in relpath.Split('/', '\\'))
			{
				if (part.Contains("..") && part.TrimEnd(' ', '.').Length == 0)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Moves a finished file's size into currentsize and clears the in-progress count, so the
		/// file is not counted twice.
		/// </summary>
		private void addResult(List<string[]> datas, string[] data, long size)
		{
			lock (this.syncRoot)
			{
				datas.Add(data);
				this.currentsize += size;
				this.downloadsize = 0L;
			}
		}
		
		private string getTotalProgress()
		{
			return KStringTools.formatSize(this.currentsize + this.downloadsize) + "/" + KStringTools.formatSize(this.totalsize);
		}
		
		/// <summary>
		/// Remaining is counted files minus success, failed and skipped: 10 files, 3 done, 1 failed
		/// and 2 skipped leave 4.
		/// </summary>
		private string getTotalNumber()
		{
			string describe = "{success} {successCount}, {failed} {failedCount}, {skip} {skipCount}, {remain} {remainCount}";
			describe = describe.Replace("{success}", commons.KLanguage.getValue("k.success"));
			describe = describe.Replace("{failed}", commons.KLanguage.getValue("k.failed"));
			describe = describe.Replace("{skip}", commons.KLanguage.getValue("k.skip"));
			describe = describe.Replace("{remain}", commons.KLanguage.getValue("k.remain"));
			
			describe = describe.Replace("{successCount}", this.jobStat.successDatas.Count.ToString());
			describe = describe.Replace("{failedCount}", this.jobStat.errorDatas.Count.ToString());
			describe = describe.Replace("{skipCount}", this.jobStat.skipDatas.Count.ToString());
			describe = describe.Replace("{remainCount}", (this.serverpaths.Count - this.jobStat.successDatas.Count - this.jobStat.errorDatas.Count - this.jobStat.skipDatas.Count).ToString());
			return describe;
		}
		
		/// <summary>
		/// Example: 300 finished plus 50 in progress of 1000 gives 35; the value is capped at 100,
		/// and a zero total returns 0 rather than dividing by zero.
		/// </summary>
		private int getPercent()
		{
			if (this.totalsize == 0L)
			{
				return 0;
			}
			int p = (int)((this.currentsize + this.downloadsize) * 100L / this.totalsize);
			if (p > 100)
			{
				p = 100;
			}
			return p;
		}
		
		private void setCurrentProgress(long dataread, long datasize, string speed)
		{
			this.downloadsize = dataread;
			//下载中 D:/test/up/维尼独奏会.MP3  14.4M/23.8M 1.32M/s 剩余18秒
			string cp = KStringTools.formatSize(dataread) + "/" + KStringTools.formatSize(datasize) + " " + speed;
			this.jobStat.currentprogress = cp;
		}
		
		/// <summary>
		/// Derived fields are recomputed on every call, so the returned jobStat reflects the latest
		/// counters.
		/// </summary>
		public JobStat stat()
		{
			this.jobStat.totalprogress = this.getTotalProgress();
			this.jobStat.totalnumber = this.getTotalNumber();
			this.jobStat.precent = this.getPercent();
			return this.jobStat;
		}
		
		/// <summary>
		/// These setters only change status; the loops in start and handleError poll it.
		/// </summary>
		public void pause()
		{
			this.jobStat.status = JobStatus.pause;
		}
		
		public void cancel()
		{
			this.jobStat.status = JobStatus.cancel;
		}
		
		public void running()
		{
			this.jobStat.status = JobStatus.running;
		}
		
		public bool isExit()
		{
			return this.jobStat.status == JobStatus.exit;
		}
		
		/// <summary>
		/// Retries failures by taking a snapshot, clearing the list and fetching fresh nodes. It
		/// then runs start(node) one at a time on the calling thread rather than through the pool.
		/// </summary>
		public void handleError()
		{
			this.jobStat.status = JobStatus.running;
			string[][] errDatas = this.jobStat.errorDatas.ToArray();
			this.jobStat.errorDatas.Clear();
			List<string> spathlist = new List<string>();
			if (errDatas != null && errDatas.Length > 0)
			{
				for (int i = 0; i < errDatas.Length; i++)
				{
					spathlist.Add(errDatas[i][0]);
				}
			}
			// batchGetNodes clamps 1000 down to 100 per request; a path for which no node comes
			// back is not retried.
			List<Spacenode> nodelist = AnonymousApi.batchGetNodes(api, spathlist, 1000, true);
			if (nodelist != null)
			{
				for (int i=0; i<nodelist.Count; i++)
				{
					while (this.jobStat.status == JobStatus.pause)
					{
						System.Threading.Thread.Sleep(1000);
					}
					if (this.jobStat.status == JobStatus.cancel)
					{
						break;
					}
					this.start(nodelist[i]);
				}
			}
			// Also waits for any pool jobs still running.
			while (!this.isJobOver())
			{
				System.Threading.Thread.Sleep(500);
			}
			this.jobStat.status = JobStatus.over;
		}

		public void setForm(Form form)
		{
			this.showForm = form;
		}
	}

	
	 /// <summary>
	 /// Static wrappers that each post a form with an "op" field to the api address and unwrap the
	 /// reply through ResponseJSON.
	 /// </summary>
	 class AnonymousApi {

		//获取多个文件节点信息
		public static List<Spacenode> batchGetNodes(string api, List<string> paths,int partsize, bool simplifynode){
			if (paths == null || paths.Count == 0) {
				return null;
			}
			// A batch size of 0, below 0 or above 100 becomes 100; 250 paths then go as 100, 100
			// and 50.
			if(partsize <= 0 || partsize > 100){
				partsize = 100;
			}
			int PATH_SIZE = paths.Count;
			try {
				if (PATH_SIZE <= partsize) {
					return getnodes(api, paths, simplifynode);
				} else {
					List<Spacenode> nodelist = new List<Spacenode>();
					for (int i = 0; i < PATH_SIZE; i+=partsize) {
						int tmpsize = PATH_SIZE - i;
						int size = partsize;
						if (tmpsize < partsize) {
							size = tmpsize;
						}
						List<Spacenode> tmpnodelist = getnodes(api, paths.GetRange(i, size), true);
						// A batch that returns null is left out, and the remaining batches still
						// run.
						if (tmpnodelist != null && tmpnodelist.Count > 0) {
							nodelist.AddRange(tmpnodelist);
						}
					}
					return nodelist;
				}
			} catch (Exception e) {
				KLogs.error(e);
			}
			return null;
		}

		//获取单个文件节点的信息
		public static Spacenode getnode(string api, string path, bool simplifynode_optional) {
			if (path == null || path.Length <= 0) {
			    return null;
			}
			List<string> paths = new List<string>();
			paths.Add(path);
			List<Spacenode> nodelist = getnodes(api, paths, simplifynode_optional);
			if (nodelist == null || nodelist.Count <= 0) {
			    return null;
			}
			return nodelist[0];
		}

		//获取多个文件节点信息
		public static List<Spacenode> getnodes(string api, List<string> paths, bool simplifynode_optional)
		{
			if (paths == null || paths.Count == 0)
			{
				return null;
			}
			try
			{
				KLogs.info("api =" + api);
				KLogs.info("simplifynode = " + simplifynode_optional);
				string gets = KJsonTools.ObjectToJson(paths);
				KLogs.info("json = " + gets);
				Dictionary<string, object> form = new Dictionary<string, object>();
				form.Add("op", "getnodes");
				form.Add("paths", KStringTools.escapHttpdata(gets));
				form.Add("simplifynode", simplifynode_optional.ToString().ToLower());
				KLogs.info("payload = " + form);
				KHttpResponse response = KHttpClient.doPost(api, form);
				KLogs.info("reponse = " + response.getResponseString());
				if (response == null || response.getStatusCode() != 200)
				{
					throw new Exception("请求失败");
				}
				form.Clear();
				form = null;
				return ResponseJSON.toData<List<Spacenode>>(response.getResponseString());
			}
			catch (Exception e)
			{
				KLogs.error(e);
				return null;
			}
		}
		
		//获取可下载的文件节点（不节点做过滤）
		public static List<Spacenode> listdir(string api, string dirpath, bool simplifynode_optional)
		{
			Dictionary<string, object> form = new Dictionary<string, object>();
			form.Add("op", "klistdir");
			// A null folder is sent as an empty string.
			form.Add("dirpath", Uri.EscapeDataString((dirpath == null) ? "" : dirpath));
			form.Add("simplifynode", simplifynode_optional.ToString().ToLower());
			KHttpResponse response = KHttpClient.doPost(api, form);
			if (response == null || response.getStatusCode() != 200)
			{
				throw new Exception("请求失败");
			}
			form.Clear();
			form = null;
			return ResponseJSON.toData<List<Spacenode>>(response.getResponseString());

		}
		
		//获取下载链接
		public static Download askdownload(string api, string filepath)
		{
			Dictionary<string, object> form = new Dictionary<string, object>();
			form.Add("op", "kaskdownload");
			form.Add("filepath", Uri.EscapeDataString((filepath == null) ? "" : filepath));
			KHttpResponse response = KHttpClient.doPost(api, form);
			if (response == null || response.getStatusCode() != 200)
			{
				throw new Exception("请求失败");
			}
			return ResponseJSON.toData<Download>(response.getResponseString());
		}
		
	
		
		
	}
	
	 /// <summary>
	 /// Pool work item that binds one node to its owning job.
	 /// </summary>
	 class AnonymousDownloadJob : KJob
	{
		private AnonymousDownloadJobImpl job;
		private Spacenode node;
		
		public AnonymousDownloadJob(AnonymousDownloadJobImpl job, Spacenode node)
		{
			this.job = job;
			this.node = node;
		}
		
		public void execute()
		{
			this.job.start(node);
		}
	}
	
	/// <summary>
	/// Unwraps replies shaped as {code, data, errtip or message}, where code 0 means success.
	/// </summary>
	public static class ResponseJSON
	{
		//把Map对象转化成json字符串
		public static string Map2Json(Dictionary<string, object> map)
		{
			return JsonConvert.SerializeObject(map);
		}
		//json 转成Map对象
		public static Dictionary<string, object> Json2Map(string json)
		{
			if (json == null || json.Length == 0)
			{
				return null;
			}
			JObject newObject = JObject.Parse(json);
			IEnumerator<JProperty> pairs = newObject.Properties().GetEnumerator();
			Dictionary<string, object> maps = new Dictionary<string, object>();
			while (pairs.MoveNext())
			{
				JProperty pair = pairs.Current;
				object value = pair.Value;
				maps.Add(pair.Name, value);
			}
			return maps;
		}
		//转成Data字符串
		public static string toDataString(string json)
		{
			Dictionary<string, object> respmap = ResponseJSON.Json2Map(json);
			string data = "";
			if (respmap.ContainsKey("data"))
			{
				data = respmap["data"].ToString();
			}
			int code = -1;
			if (respmap.ContainsKey("code"))
			{
				code = int.Parse(respmap["code"].ToString());
			}
			if (code != 0)
			{
				string tip = "";
				if (respmap.ContainsKey("errtip"))
				{
					tip = respmap["errtip"].ToString();
				}
				else if (respmap.ContainsKey("message"))
				{
					tip = respmap["message"].ToString();
				}
				if (tip == null || tip.Length <= 0)
				{
					tip = "Http failed";
				}
				throw new Exception(tip + "[ErrCode=" + code + "]");
			}
			if (respmap != null)
			{
				respmap.Clear();
				respmap = null;
			}
			return data;
		}
		//转成对象
		public static T toData<T>(string json)
		{
			Dictionary<string, object> respmap = ResponseJSON.Json2Map(json);
			string data = "";
			if (respmap.ContainsKey("data"))
			{
				data = respmap["data"].ToString();
			}
			int code = -1;
			if (respmap.ContainsKey("code"))
			{
				code = int.Parse(respmap["code"].ToString());
			}
			if (code != 0)
			{
				string tip = "";
				if (respmap.ContainsKey("errtip"))
				{
					tip = respmap["errtip"].ToString();
				}
				else if (respmap.ContainsKey("message"))
				{
					tip = respmap["message"].ToString();
				}
				string message = data;
				if (message == null || message.Length == 0)
				{
					message = tip;
				}
				throw new Exception("[Code=" + code + "]" + message);
			}
			if (data == null)
			{
				return default(T);
			}
			T result;
			try
			{
				result = JsonConvert.DeserializeObject<T>(data);
			}
			catch (Exception)
			{
				result = default(T);
			}
			finally
			{
				if (respmap != null)
				{
					respmap.Clear();
					respmap = null;
				}
				data = null;
			}
			return result;
		}
	}
	
	
	
	
	
	
	public class Util
	{
		
		public static bool isDebug = false;
		public static long lastMessageTime;
		public static string getKabalaVersion()
		{
			return KXmlTools.getElement(KCommonTools.getExeParentPath() + "/config/version.xml", "/KabalaDriver/Version");
		}
		
		public static string getParameter(string url, string param)
		{
			int qmIndex = url.IndexOf("?");
			if (qmIndex < 1)
			{
				return "";
			}
			if (param == null || param.Length == 0)
			{
				if (url.StartsWith("https"))
				{
					return url.Substring(0, qmIndex);
				}
				if (url.StartsWith("http"))
				{
					return url.Substring(0, qmIndex);
				}
			}
			else
			{
				string[] parameters = url.Substring(qmIndex + 1).Split("&".ToCharArray());
				if (parameters != null)
				{
					for (int i = 0; i < parameters.Length; i++)
					{
						string ts = parameters[i];
						if (ts.StartsWith(param + "="))
						{
							return ts.Substring(param.Length + 1);
						}
					}
				}
			}
			return "";
		}
		
		/// <summary>
		/// Starts a highest-priority thread without waiting for it.
		/// </summary>
		public static void threadStart(ThreadStart threadStart)
		{
			Thread thread = new Thread(threadStart);
			thread.Priority = ThreadPriority.Highest;
			thread.Start();
		}
		
		/// <summary>
		/// First asks KFileTools; otherwise it renames the parent folder to "&lt;name&gt;.bak" and
		/// back. A failed first rename counts as locked, and a full round trip counts as unlocked.
		/// </summary>
		public static bool isLocked(string path)
		{
			if (KFileTools.isLocked(path, true))
			{
				return true;
			}
			string fp = KFileTools.getParentPath(path);
			string fn = KFileTools.getName(fp);
			try
			{
				if (Util.renameDir(fp, fn + ".bak"))
				{
					if (Util.renameDir(fp + ".bak", fn))
					{
						return false;
					}
				}
				else
				{
					return true;
				}
			}
			catch (Exception e)
			{
				KLogs.error(e, new object[] { path, "isLocked 重命名父文件夹出现问题" });
			}
			return false;
		}
		
		/// <summary>
		/// Renames within the same parent; any failure is logged and returns false.
		/// </summary>
		public static bool renameDir(string path, string name)
		{
			bool result;
			try
			{
				
				if (!KFileTools.isDir(path))
				{
					throw new Exception("目录不存在：" + path);
				}
				DirectoryInfo dir = Directory.GetParent(path);
				string newpath = dir.FullName + "/" + name;
				Directory.Move(path, newpath);
				result = KFileTools.isDir(newpath);
			}
			catch (Exception e)
			{
				KLogs.error(e);
				return false;
			}
			return result;
		}
		
		/// <summary>
		/// A file gives a single entry; a folder is walked recursively, where each listing row is
		/// [name, "true" when it is a folder].
		/// </summary>
		public static FileObject getAllFiles(string dir)
		{
			if (KFileTools.isFile(dir))
			{
				return new FileObject(dir, KFileTools.getFileSize(dir));
			}
			FileObject fileObject = new FileObject();
			string[][] dataList = KFileTools.getDirList(dir, true, true);
			if (dataList != null)
			{
				foreach (string[] data in dataList)
				{
					string path = KStringTools.ParsePath(dir + "/" + data[0]);
					bool isDir = "true".Equals(data[1]);
					if (isDir)
					{//文件夹
						fileObject.add(getAllFiles(path));
					}
					else
					{//文件
						fileObject.add(path, KFileTools.getFileSize(path));
					}
				}
			}
			return fileObject;
		}
		
		/// <summary>
		/// Opens the path with its associated program; errors are shown in a dialog and logged.
		/// </summary>
		public static void openFile(string localpath)
		{
			try
			{	
				if(KFileTools.isFile(localpath) || KFileTools.isDir(localpath) ){
					//打开文件
					Process.Start(localpath);
				}
			}
			catch(Exception e){
				KDialogTools.message( localpath +  e.Message );
				KLogs.error(e);
			}
		}
		
		/// <summary>
		/// Runs kabaladiff.exe from the executable's folder with no window and blocks until it
		/// exits.
		/// </summary>
		public static void diffFile(string filename, string url, string size, string url1, string size1)
		{
			Process process = new Process();
			process.StartInfo.CreateNoWindow = true;
			process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			process.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
			process.StartInfo.FileName = "kabaladiff.exe";
			process.StartInfo.Arguments = "-name \"" + escapeArgument(filename) + "\" -onefile \"" + escapeArgument(url) + "\" -onesize \"" + escapeArgument(size) + "\" -twofile \"" + escapeArgument(url1) + "\" -twosize \"" + escapeArgument(size1) + "\"";
			KLogs.info("test command", new object[] { "kabaladiff.exe " + process.StartInfo.Arguments });
			process.Start();
			process.WaitForExit();
			process.Close();
		}
		
		//转义双引号内的命令行参数
		private static string escapeArgument(string value)
		{
			if (value == null)
			{
				return "";
			}
			StringBuilder sb = new StringBuilder();
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			sb.Append('\\', backslashes * 2);
			return sb.ToString();
		}
		
		public static void setFileOnlyRead(string localpath)
		{
			FileInfo file = new FileInfo(localpath);
			// Adds ReadOnly while keeping the other attributes.
			File.SetAttributes(localpath, file.Attributes | FileAttributes.ReadOnly);
		}
		
		public static void setFileRead(string localpath)
		{
			FileInfo file = new FileInfo(localpath);
			if (file.IsReadOnly)
			{
				file.IsReadOnly = false;
			}
		}
		
		/// <summary>
		/// Writes info.json in dir with the space path, upload MD5 and time; getUploadMd5 reads the
		/// MD5 back, or "" when it is absent.
		/// </summary>
		public static void createInfoFile(string dir, string spacepath, string md5)
		{
			Dictionary<string, object> infomap = new Dictionary<string, object>();
			infomap.Add("spacepath", spacepath);
			infomap.Add("uploadmd5", md5);
			infomap.Add("uploadtime", KTimeTools.getTimeString());
			KFileTools.writeContentUTF8(dir + "/info.json", KJsonTools.Map2Json(infomap));
		}
		
		public static Dictionary<string, object> getFileInfo(string dir)
		{
			return KJsonTools.Json2Map(KFileTools.readContentUTF8(dir + "/info.json"));
		}
		
		public static string getUploadMd5(string dir)
		{
			Dictionary<string, object> maps = getFileInfo(dir);
			if (maps != null && maps.ContainsKey("uploadmd5"))
			{
				return maps["uploadmd5"].ToString();
			}
			return "";
		}
		
		public static void deleteInfoFile(string dir)
		{
			// Failures are logged, not thrown.
			try
			{
				string infopath = dir + "/info.json";
				if (KFileTools.isFile(infopath))
				{
					KFileTools.deleteFile(infopath);
				}
			}
			catch (Exception e)
			{
				KLogs.error(e);
			}
		}
	}
}
