/*
 * Shows a small, fixed-size, topmost progress window while a worker thread downloads a file with
 * KabalaDownload and, if asked, opens it through the shell afterwards. OpenDialog builds and shows
 * the window modally on mainForm's thread and returns its result. The constructor starts the
 * worker before the window is shown. The worker reports progress, sets DialogResult and finally
 * closes the window, all through BeginInvoke on the window's thread. workerDone and the Shown
 * handler catch a worker that finishes before the window has a handle. Closing the window during a
 * transfer only asks the download to stop; the window then closes when the worker ends.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using Microsoft.Win32;

namespace kabala.sdk.components
{
	public class ProcessWindow : Form
	{
		
		/// <summary>
		/// Invoke blocks the caller until the modal dialog closes, so this can be called from a
		/// thread other than mainForm's.
		/// </summary>
		public static DialogResult OpenDialog(Form mainForm, string localpath, string downloadurl,long size, bool isopen) {
			DialogResult result = DialogResult.Cancel;
			MethodInvoker method = delegate {
				ProcessWindow window = new ProcessWindow(localpath,downloadurl,size,isopen);
			    window.Visible=false;
				result = window.ShowDialog();
			};
            mainForm.Invoke(method);
            return result;
        } 
		
		private ProgressBar progressUI;
	    private long l_size;
		
		/// <summary>
		/// Bytes read so far, as last reported by the download's progress callback.
		/// </summary>
		private long currentsize = 0;
		private bool b_isOpen;

	    private KabalaDownload download = null;
	    /// <summary>
	    /// Set once download() returns; until then a close request stops the transfer instead of
	    /// closing the window.
	    /// </summary>
	    private bool isover = false;
	    
		private IContainer components;
		private ProgressBar progressBar1;
	    
		protected override void OnSizeChanged(EventArgs e) {

		    }
		
		/// <summary>
		/// Written by the worker thread and read on the window's thread in the Shown handler.
		/// </summary>
		private volatile bool workerDone = false;

		/// <summary>
		/// The IsDisposed check makes a second call, e.g. from Shown after the worker's own close,
		/// do nothing.
		/// </summary>
		private void closeWindow() {
			if (!this.form.IsDisposed) { this.form.Close(); this.form.Dispose(); }
		}

		private string m_downloadurl="";
		private string m_localpath="";
		private Form form = null;
		/// <summary>
		/// An empty url starts no worker thread.
		/// </summary>
		public ProcessWindow():this("","",-1L,false)
		{
					
		}
		
		
		public ProcessWindow(string localpath,string downloadurl,long size):this(localpath,downloadurl,size,false)
		{}
		
		
		public ProcessWindow(string localpath,string downloadurl,long size,bool isopen)
		{
			
			InitializeComponent();
			this.TopMost=true;
			this.TopLevel = true;
			
			// Equal minimum and maximum sizes fix the window at its designer size.
			this.MinimumSize = this.Size;
			this.MaximumSize = this.Size;
			this.StartPosition=FormStartPosition.CenterScreen;
			
			
			this.Text = commons.KLanguage.getValue("k.loading");
			
			String logo = KCommonTools.getExeParentPath()+"/logo.ico";
			if(KFileTools.isFile(logo)) {
				this.Icon = Icon.ExtractAssociatedIcon(logo);
			}

			this.FormClosing+= this.ProcessWindow_FormClosing;
			// If the worker ended before the handle existed, its close was skipped, so the window
			// closes as soon as it is shown.
			this.Shown += delegate { if (workerDone) closeWindow(); };
			
			this.TopMost=true;
			this.BringToFront();
			this.DialogResult=DialogResult.None;
			progressUI =this.progressBar1;
			
			progressUI.Style = ProgressBarStyle.Continuous;
			progressUI.Maximum = 100;

			

			m_localpath=localpath;
			m_downloadurl=downloadurl;
			b_isOpen=isopen;
			this.l_size=size;
			this.form=this;
			if(downloadurl!=null&&downloadurl.Length>0) {
				
				
				Thread thread=new Thread(this.doDownloadUrl);
				thread.Start();
				
			}
			
			
			DialogResult=DialogResult.Cancel;
		}

		private void ProcessWindow_FormClosing(object sender,FormClosingEventArgs e) {
		    // Cancels the close and sets the stop flag; download() then returns, and the worker's
		    // finally block closes the window.
		    if (this.download != null && !isover) {
		    	KLogs.info("[ProcessWindow] 标记传输任务终止",this.m_localpath,this.m_downloadurl);
		        this.download.setStop(true);
		        e.Cancel=true;
		    }
		}
		
		public void setTitle(string title)
		{
			this.Text=title;
		}
		
		/// <summary>
		/// Clamps to 0..100: -5 and 0 give 0, and 150 gives 100.
		/// </summary>
		public void setProgress(int position)
		{  
			
			
			
			if(position<1) {
				position=0;
			}
			if(position>100){
				position=100;
			}
			progressUI.Value=position;
			progressUI.Update();
		}
		
		/// <summary>
		/// Runs on the worker thread. With b_isOpen, it first checks that the extension is
		/// registered. A size of 0 creates an empty file without downloading. Otherwise it
		/// downloads with progress reporting, maps the outcome to Abort or OK, opens the file if
		/// asked, and always closes the window in finally.
		/// </summary>
		private void doDownloadUrl() {
			try
			{
				
				if (b_isOpen) {
					
					// A missing HKEY_CLASSES_ROOT subkey for the extension (e.g. ".dwg") means no
					// program is registered; the user may go on or cancel.
					RegistryKey key = Registry.ClassesRoot;
					var ext=Path.GetExtension(m_localpath);
					RegistryKey SubKey = key.OpenSubKey(ext);
					if (SubKey==null) {
						if (MessageBox.Show(commons.KLanguage.getValue("k.1001"),commons.KLanguage.getValue("k.1002"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question)== DialogResult.Cancel) {
							KLogs.info("[ProcessWindow] 用户取消未知文件类型",this.m_localpath);
							DialogResult = DialogResult.Cancel;
							return;
						}
					}
				}
						
				if(l_size==0) {
					KFileTools.createEmptyFile(m_localpath);
					DialogResult=DialogResult.OK;
				}else{
					KabalaUploader.ProgressEventReportDelegate progress = delegate(object sender, ProgressEventArgs args) { 
					    	currentsize = args.dataread;
					        // Percent of bytes read: 512 of 2048 gives 25.
					        int postion = (int)(currentsize * 100 / args.datasize);
					        
					        // The bar is set on the window's thread; setProgress caps it at 100.
					        if (this.form.IsHandleCreated) this.form.BeginInvoke(new MethodInvoker(delegate { setProgress(postion); }));
						};
					
				  	download = new KabalaDownload();
				    // Blocks this thread until the transfer ends or is stopped through setStop.
				    int rs =download.download(m_localpath, m_downloadurl,l_size,progress,3,true,"");
				    isover = true;
				    // DOWNLOAD_ABORT is the outcome after setStop(true) from a close request.
				    if (rs == KabalaDownload.DOWNLOAD_ABORT) {
				    	KLogs.info("[ProcessWindow] 传输被外部终止",m_localpath,m_downloadurl,l_size);
				    	DialogResult = DialogResult.Abort;
				    }else {
							if (this.form.IsHandleCreated) this.form.BeginInvoke(new MethodInvoker(delegate { setProgress(100); }));
							DialogResult = DialogResult.OK;
				    }
					
		
		
				}
				if (b_isOpen && DialogResult==DialogResult.OK) {
		    		
		    		if (this.form.IsHandleCreated) this.form.BeginInvoke(new MethodInvoker(delegate { setTitle(commons.KLanguage.getValue("k.1003")); }));
									
			        // Starts the downloaded file with the shell's "Open" verb, so the program
			        // associated with its extension opens it.
			        System.Diagnostics.Process opener = new System.Diagnostics.Process();
			        opener.StartInfo.FileName=m_localpath;
			        opener.StartInfo.Verb = "Open";
			        opener.StartInfo.CreateNoWindow=true;
			        opener.StartInfo.WindowStyle=ProcessWindowStyle.Maximized;
			        opener.Start();
				}
				
				// Leaves the finished bar on screen for half a second before the close below.
				Thread.Sleep(500);
			}catch(Exception e)
			{
				KLogs.error(e);
				
			}finally{
				try {
					if (this.form!=null) {
						KLogs.info("processwindow 关闭窗口");
						// Closed on the window's own thread (this one is the download's worker, started
						// before the window is shown): now while it shows, else by Shown once it does;
						// a window closed already (its DialogResult set above) has nothing left to close.
						workerDone = true;
						if (this.form.IsHandleCreated) this.form.BeginInvoke(new MethodInvoker(closeWindow));
					}
				} catch (Exception ex) {
					KLogs.error(ex);
				}				
				KLogs.info("[ProcessWindow] 下载任务处理结束",m_localpath,m_downloadurl);
			}
			
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Designer generated code
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProcessWindow));
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(12, 12);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(516, 23);
			this.progressBar1.TabIndex = 0;
			// 
			// ProcessWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(540, 51);
			this.Controls.Add(this.progressBar1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "ProcessWindow";
			this.Text = "文档传输";
			this.ResumeLayout(false);
		}
	}
}
