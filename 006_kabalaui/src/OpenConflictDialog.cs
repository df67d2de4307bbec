/*
 * A borderless WinForms dialog that sets a local file beside the first entry of its server node's
 * versions list and offers four choices: keep the local copy, download the server copy, upload the
 * local copy, or open an external diff. OpenDialog builds the dialog on the caller form's UI
 * thread and waits in ShowDialog until it closes. Upload and download run on new threads and are
 * serialized by transferLock and the transfering flag. Progress comes back through
 * TransferReportDelegate, which rewrites the active button's text through invokeUi. A finished
 * transfer sets DialogResult.OK and closes the dialog.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using kabala.sdk;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using kabala.sdk.upload;
using commons;

namespace kabala.ui
{
    /// <summary>
    /// Collects the conflict decision; the caller supplies the transfer routines as delegates, so
    /// the dialog only drives them and shows their progress.
    /// </summary>
    public class OpenConflictDialog : Form
    {
        /// <summary>
        /// Download routine supplied by the caller; it receives the local path, the server node
        /// path and a progress callback, and runs on a worker thread while transferLock is held.
        /// </summary>
        public delegate void MyDownload(
            string localpath,
            string spacepath,
            KabalaUploader.ProgressEventReportDelegate progress);
        /// <summary>
        /// Upload routine supplied by the caller; a non-null returned node replaces snode, while
        /// null leaves the old node in place.
        /// </summary>
        public delegate Spacenode MyUpload(
            string localpath,
            string spacepath,
            KabalaUploader.ProgressEventReportDelegate progress);

        /// <summary>
        /// Server node whose path, datahash, datasize and versions[0] feed the labels, the diff and
        /// the transfers.
        /// </summary>
        private Spacenode snode;
        private string localpath;
        private Form form = null;
        private bool exitProgram = false;
        private MyDownload mydownload;
        private MyUpload myupload;

        public delegate void closeForm();

        /// <summary>
        /// ReleaseCapture and SendMessage let the borderless window be dragged by pressing anywhere
        /// on it.
        /// </summary>
        [DllImport("user32.DLL")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.DLL")]
        public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int IParam);

        /// <summary>
        /// Passing SC_MOVE + HTCAPTION as wParam with WM_SYSCOMMAND starts a system move, as if the
        /// caption bar had been dragged.
        /// </summary>
        public const int WM_SYSCOMMAND = 0x112;
        public const int SC_MOVE = 0xF010;
        public const int HTCAPTION = 0x0002;

        /// <summary>
        /// Set while a diff is running so repeated Diff clicks are ignored; it is a plain flag, not
        /// guarded by transferLock.
        /// </summary>
        private bool compareing = false;

        public static DialogResult OpenDialog(Form manForm, 
                string localpath, 
                Spacenode snode,
                string localversion,
                MyDownload download, 
                MyUpload upload)
        {
            // Control.Invoke is synchronous, so result holds the ShowDialog outcome before the
            // return below; Cancel is only the starting value.
            DialogResult result = DialogResult.Cancel;
            manForm.Invoke(new MethodInvoker(delegate
            {
                OpenConflictDialog thatfrm = new OpenConflictDialog(localpath, snode, localversion, download, upload);
                // ShowDialog cannot be called on a form that is already visible, so the form is
                // hidden first.
                thatfrm.Visible = false;
                thatfrm.BringToFront();
                result = thatfrm.ShowDialog();           
          }));
            return result;
        }

        /// <summary >Initializes a new instance of the OpenConflictDialog class.</summary>
        public OpenConflictDialog(string localpath, 
                Spacenode snode,
                string localversion, 
                MyDownload download,
                MyUpload upload)
        {
            InitializeComponent();

            KDialog.WrapperForm(this);

            this.snode = snode;
            this.localpath = localpath;

            // Starts as None; the upload and download threads treat OK as "already finished" and
            // refuse to start another transfer.
            this.DialogResult = DialogResult.None;
            this.mydownload = download;
            this.myupload = upload;

            //窗口角标
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KCommonTools.getExeParentPath() + "/logo.ico");

            // Assumes versions holds at least one entry; an empty list would throw here while the
            // dialog is being built.
            this.txt_version.Text = snode.versions[0].getShowVersion();
            this.txt_editor.Text = KabalaApis.getUidName(snode.versions[0].vuser);
            this.txt_mtime.Text = KabalaSession.formatShowTime(snode.versions[0].vtime.ToString());
            this.txt_sourceversion.Text = localversion;
            this.txt_filename.Text = KFileTools.getName(localpath);            

            this.txt_msg.Text = KLanguage.getValue("k.button.conflict.msg");
            // Overrides the assignment above so that a null or empty local version is shown as
            // "unknow".
            this.txt_sourceversion.Text = localversion != null && localversion.Length > 0 ? localversion : "unknow";
            
            kDialog1.SetTitle(KLanguage.getValue("k.button.conflict.title"));
            lab_filename.Text = KLanguage.getValue("k.conflict.filename");
            lab_version.Text = KLanguage.getValue("k.conflict.serverversion");
            lab_editor.Text = KLanguage.getValue("k.conflict.modifyuser");
            lab_mtime.Text = KLanguage.getValue("k.conflict.modifytime");
            lab_localversion.Text = KLanguage.getValue("k.conflict.localversion");
            // The two leading spaces keep the label text clear of the button image, which is
            // aligned to the left.
            btn_open.Text = "  " + KLanguage.getValue("k.button.conflict.openlocal");
            btn_diff.Text = "  " +KLanguage.getValue("k.button.conflict.diff");
            btn_upload.Text = "  " + KLanguage.getValue("k.button.conflict.upload");
            btn_download.Text = "  " + KLanguage.getValue("k.button.conflict.download");
            form = this;
            this.ShowInTaskbar = true;
            KDialog.WrapperButton(btn_open);
            KDialog.WrapperButton(btn_diff);
            KDialog.WrapperButton(btn_upload);
            KDialog.WrapperButton(btn_download);
            // Title-bar events: Min minimizes and drops TopMost so other windows can cover the
            // dialog, and Closed hides, closes and disposes it.
            kDialog1.setCallback((KDialog.DialogEventId id, object args) =>
            {
                if (id == KDialog.DialogEventId.Min)
                {
                    WindowState = FormWindowState.Minimized;
                    TopMost = false;
                    ShowInTaskbar = true;
                }
                else if (id == KDialog.DialogEventId.Closed)
                {
                    this.Hide();
                    Close();
                    Dispose();
                }
            });
        }

        public void SetExitProgram(bool flag)
        {
            this.exitProgram = flag;
        }

        /// <summary>
        /// Reapplies the borderless style on Load, matching the designer setting.
        /// </summary>
        private void BaseShellForm_Load(object sender, System.EventArgs e)
        {
            this.FormBorderStyle = FormBorderStyle.None;
        }


        private void exitForm()
        {
            form.Hide();
            form.Close();
            form.Dispose();
        }

        /// <summary>
        /// Held for the whole run of an upload or download, so a second click's thread blocks until
        /// the first transfer ends.
        /// </summary>
        private object transferLock = new object();
        /// <summary>
        /// Button label as it was before any percentage was added; it is restored when the transfer
        /// finishes.
        /// </summary>
        private string transferText = "";

        /// <summary>
        /// Runs on a worker thread and blocks until the diff tool exits, so a second click during
        /// that time returns at once.
        /// </summary>
        private void startFileCompare()
        {
            if (compareing)
            {
                return;
            }
            compareing = true;
            try
            {
                // Requests a download URL for the server content, keyed by the node path and its
                // data hash; the last four arguments are passed as null.
                string url = KabalaSpace.askdownload(snode.path, snode.datahash, null, null, null, null).url;
                if (url != null && url.Length > 0)
                {
                    Process compareProcess = new Process();
                    compareProcess.StartInfo.CreateNoWindow = true;
                    compareProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    compareProcess.StartInfo.WorkingDirectory = KCommonTools.getExeParentPath();
                    compareProcess.StartInfo.FileName = "kabaladiff.exe";
                    // Example: localpath C:\d\a.docx, url U and datasize 100 give -name "<PathName
                    // of localpath>" -onefile "U" -onesize 100 -twofile "C:\d\a.docx".
                    compareProcess.StartInfo.Arguments = "-name \"" + KStringTools.PathName(localpath) + "\" -onefile \"" + url + "\" -onesize " + snode.datasize + " -twofile \"" + localpath + "\"";
                    KLogs.info("Arguments=" + compareProcess.StartInfo.Arguments);
                    compareProcess.Start();
                    compareProcess.WaitForExit();
                    compareProcess.Close();
                }
                else {
                    KDialogTools.Show(KLanguage.getValue("e.downloaderr"),
                        KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, KLanguage.getValue("k.ok"));
                }
            } catch (System.Exception e)
            {
                KDialogTools.message(e.Message);
            }
            // Cleared after both a successful run and a caught exception, so the Diff button works
            // again.
            compareing = false;
        }

       
        /// <summary>
        /// Starts a window drag from a press anywhere on the form's client area.
        /// </summary>
        private void OpenConflictForm_MouseDown(object sender, MouseEventArgs e)
        {
            ReleaseCapture();
            SendMessage(this.Handle, WM_SYSCOMMAND, SC_MOVE + HTCAPTION, 0);
        }

        private void OnClickMin(object sender, EventArgs e)
        {
            this.Hide();
            Show();
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = true;
            TopMost = true;

        }

        private void OnClickClose(object sender, EventArgs e)
        {
            this.Hide();
            Close();
            Dispose();
        }

        private void OnClickDiff(object sender, EventArgs e)
        {
            // A separate thread keeps the dialog responsive while the URL request and the external
            // tool run.
            new Thread(delegate ()
            {
                startFileCompare();
            }).Start();
        }

        private Button transferButton;
        private bool transfering = false;
        // Runs on the dialog's thread; once the user has closed the dialog the transfer goes on
        // without touching it.
        private void invokeUi(MethodInvoker action)
        {
            // Invoke needs a live window handle, so updates are dropped after disposal; when
            // Invoke does run, it blocks the worker thread until the action has finished.
            if (!this.IsDisposed && this.IsHandleCreated)
            {
                this.Invoke(action);
            }
        }
        /// <summary>
        /// Called by the transfer routine on the worker thread. Example: transferText "  Upload"
        /// and 42 percent give "  Upload (42%)"; a final report shows 100%.
        /// </summary>
        public void TransferReportDelegate(object sender, ProgressEventArgs args)
        {
            int percent = args.getPercent();
            if (args.isOver)
            {
                invokeUi(new MethodInvoker(delegate
                {
                    this.transferButton.Text = this.transferText + " (100%)";
                }));
            }
            else
            {
                invokeUi(new MethodInvoker(delegate
                {
                    this.transferButton.Text = this.transferText + " (" + percent + "%)";
                }));
                args.setStatus(false);
            }
        }



        /// <summary>
        /// Runs the caller's upload routine on a new thread under transferLock, then restores the
        /// button text and closes the dialog with OK.
        /// </summary>
        private void OnClickUpload(object sender, EventArgs e)
        {
            new Thread(delegate ()
            {
                try
                {
                    lock (transferLock)
                    {
                        // A transfer already running, or a dialog already finished with OK, makes
                        // this click a no-op; a blocked second click reaches this check only after
                        // the first transfer ends.
                        if (transfering || this.DialogResult == DialogResult.OK)
                        {
                            return;
                        }
                        transfering = true;
                        this.transferButton = this.btn_upload;
                        this.transferText = transferButton.Text;

                        if (this.myupload != null)
                        {
                            Spacenode cnode = this.myupload(this.localpath, this.snode.path, this.TransferReportDelegate);
                            // Keeps the node returned by the upload so that snode reflects the
                            // server state after the upload.
                            if (cnode != null) {
                                this.snode = cnode;
                            }
                        }
                        invokeUi(new MethodInvoker(delegate
                        {
                            this.transferButton.Text = this.transferText;
                        }));
                        this.transfering = false;
                        invokeUi(new MethodInvoker(delegate
                        {
                            // Setting OK and then closing ends ShowDialog, so OpenDialog returns
                            // OK to its caller.
                            this.DialogResult = DialogResult.OK;
                            this.Close();
                        }));
                    }
                } catch (Exception ex)
                {
                    // The flag is reset so the user can retry; DialogResult stays None, so the
                    // dialog remains open.
                    KLogs.error(ex);
                    this.transfering = false;
                    KDialogTools.message(ex.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Same flow as upload, except the download routine returns nothing and snode is left
        /// unchanged.
        /// </summary>
        private void OnClickDownload(object sender, EventArgs e)
        {
            new Thread(delegate ()
            {
                try {
                    lock (transferLock)
                    {
                        if (transfering || this.DialogResult == DialogResult.OK)
                        {
                            return;
                        }
                        transfering = true;
                        this.transferButton = this.btn_download;
                        this.transferText = transferButton.Text;

                        if (this.mydownload != null)
                        {
                            this.mydownload(this.localpath, this.snode.path, this.TransferReportDelegate);
                        }
                        invokeUi(new MethodInvoker(delegate
                        {
                            this.transferButton.Text = this.transferText;
                        }));
                        this.transfering = false;
                        invokeUi(new MethodInvoker(delegate
                        {
                            this.DialogResult = DialogResult.OK;
                            this.Close();
                        }));
                    }
                } catch (Exception ex)
                {
                    KLogs.error(ex);
                    this.transfering = false;
                    KDialogTools.message(ex.Message);
                }
            }).Start();
        }

        /// <summary>
        /// Closes with OK at once, without any transfer. Upload and download also end in OK, so the
        /// result alone does not tell the caller which choice was made.
        /// </summary>
        private void OnClickOpen(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Hide();
            Close();
            Dispose();
        }



        /// <summary >Clean up any resources being used.</summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /** Required method for Designer support - do not modify
          * the contents of this method with the code editor.
          */
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OpenConflictDialog));
            this.lab_version = new System.Windows.Forms.Label();
            this.txt_version = new System.Windows.Forms.Label();
            this.lab_editor = new System.Windows.Forms.Label();
            this.txt_editor = new System.Windows.Forms.Label();
            this.lab_mtime = new System.Windows.Forms.Label();
            this.txt_mtime = new System.Windows.Forms.Label();
            this.lab_localversion = new System.Windows.Forms.Label();
            this.txt_sourceversion = new System.Windows.Forms.Label();
            this.btn_open = new System.Windows.Forms.Button();
            this.btn_upload = new System.Windows.Forms.Button();
            this.txt_msg = new System.Windows.Forms.Label();
            this.btn_download = new System.Windows.Forms.Button();
            this.lab_filename = new System.Windows.Forms.Label();
            this.txt_filename = new System.Windows.Forms.Label();
            this.btn_diff = new System.Windows.Forms.Button();
            this.kDialog1 = new KDialog();
            this.SuspendLayout();
            // 
            // lab_version
            // 
            this.lab_version.AutoSize = true;
            this.lab_version.BackColor = System.Drawing.Color.White;
            this.lab_version.Location = new System.Drawing.Point(20, 133);
            this.lab_version.Name = "lab_version";
            this.lab_version.Size = new System.Drawing.Size(83, 12);
            this.lab_version.TabIndex = 4;
            this.lab_version.Text = "云端文件版本:";
            // 
            // txt_version
            // 
            this.txt_version.BackColor = System.Drawing.Color.White;
            this.txt_version.Location = new System.Drawing.Point(120, 133);
            this.txt_version.Name = "txt_version";
            this.txt_version.Size = new System.Drawing.Size(300, 12);
            this.txt_version.TabIndex = 5;
            this.txt_version.Text = "2";
            // 
            // lab_editor
            // 
            this.lab_editor.AutoSize = true;
            this.lab_editor.BackColor = System.Drawing.Color.White;
            this.lab_editor.Location = new System.Drawing.Point(20, 158);
            this.lab_editor.Name = "lab_editor";
            this.lab_editor.Size = new System.Drawing.Size(71, 12);
            this.lab_editor.TabIndex = 6;
            this.lab_editor.Text = "云端修改人:";
            // 
            // txt_editor
            // 
            this.txt_editor.BackColor = System.Drawing.Color.White;
            this.txt_editor.Location = new System.Drawing.Point(120, 158);
            this.txt_editor.Name = "txt_editor";
            this.txt_editor.Size = new System.Drawing.Size(300, 12);
            this.txt_editor.TabIndex = 7;
            this.txt_editor.Text = "系统管理员";
            // 
            // lab_mtime
            // 
            this.lab_mtime.AutoSize = true;
            this.lab_mtime.BackColor = System.Drawing.Color.White;
            this.lab_mtime.Location = new System.Drawing.Point(20, 183);
            this.lab_mtime.Name = "lab_mtime";
            this.lab_mtime.Size = new System.Drawing.Size(83, 12);
            this.lab_mtime.TabIndex = 8;
            this.lab_mtime.Text = "云端修改时间:";
            // 
            // txt_mtime
            // 
            this.txt_mtime.BackColor = System.Drawing.Color.White;
            this.txt_mtime.Location = new System.Drawing.Point(120, 183);
            this.txt_mtime.Name = "txt_mtime";
            this.txt_mtime.Size = new System.Drawing.Size(300, 12);
            this.txt_mtime.TabIndex = 9;
            this.txt_mtime.Text = "2019-01-02 12:00";
            // 
            // lab_localversion
            // 
            this.lab_localversion.AutoSize = true;
            this.lab_localversion.BackColor = System.Drawing.Color.White;
            this.lab_localversion.Location = new System.Drawing.Point(20, 208);
            this.lab_localversion.Name = "lab_localversion";
            this.lab_localversion.Size = new System.Drawing.Size(83, 12);
            this.lab_localversion.TabIndex = 10;
            this.lab_localversion.Text = "本地打开版本:";
            // 
            // txt_sourceversion
            // 
            this.txt_sourceversion.BackColor = System.Drawing.Color.White;
            this.txt_sourceversion.Location = new System.Drawing.Point(120, 208);
            this.txt_sourceversion.Name = "txt_sourceversion";
            this.txt_sourceversion.Size = new System.Drawing.Size(300, 12);
            this.txt_sourceversion.TabIndex = 11;
            this.txt_sourceversion.Text = "1";
            // 
            // btn_open
            // 
            this.btn_open.BackColor = System.Drawing.Color.White;
            this.btn_open.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btn_open.FlatAppearance.BorderSize = 0;
            this.btn_open.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_open.Font = new System.Drawing.Font("宋体", 11F);
            this.btn_open.Image = global::kabala.ui.Properties.Resources._continue;
            this.btn_open.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_open.Location = new System.Drawing.Point(15, 279);
            this.btn_open.Name = "btn_open";
            this.btn_open.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.btn_open.Size = new System.Drawing.Size(440, 40);
            this.btn_open.TabIndex = 14;
            this.btn_open.TabStop = false;
            this.btn_open.Text = "  继续打开本地文件";
            this.btn_open.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_open.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_open.UseVisualStyleBackColor = false;
            this.btn_open.Click += new System.EventHandler(this.OnClickOpen);
            // 
            // btn_upload
            // 
            this.btn_upload.BackColor = System.Drawing.Color.White;
            this.btn_upload.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btn_upload.FlatAppearance.BorderSize = 0;
            this.btn_upload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_upload.Font = new System.Drawing.Font("宋体", 11F);
            this.btn_upload.Image = global::kabala.ui.Properties.Resources.uploadlocal;
            this.btn_upload.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_upload.Location = new System.Drawing.Point(15, 359);
            this.btn_upload.Name = "btn_upload";
            this.btn_upload.Size = new System.Drawing.Size(440, 40);
            this.btn_upload.TabIndex = 16;
            this.btn_upload.TabStop = false;
            this.btn_upload.Text = "  将本地文件上传至云端";
            this.btn_upload.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_upload.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_upload.UseVisualStyleBackColor = false;
            this.btn_upload.Click += new System.EventHandler(this.OnClickUpload);
            // 
            // txt_msg
            // 
            this.txt_msg.BackColor = System.Drawing.Color.White;
            this.txt_msg.Font = new System.Drawing.Font("宋体", 11F);
            this.txt_msg.Location = new System.Drawing.Point(20, 56);
            this.txt_msg.Name = "txt_msg";
            this.txt_msg.Size = new System.Drawing.Size(436, 45);
            this.txt_msg.TabIndex = 20;
            this.txt_msg.Text = "云端文件在您打开期间可能有过变动与您本地副本可能存在差役,建议以您比对后处理.";
            this.txt_msg.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btn_download
            // 
            this.btn_download.BackColor = System.Drawing.Color.White;
            this.btn_download.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btn_download.FlatAppearance.BorderSize = 0;
            this.btn_download.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_download.Font = new System.Drawing.Font("宋体", 11F);
            this.btn_download.Image = global::kabala.ui.Properties.Resources.openserver;
            this.btn_download.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_download.Location = new System.Drawing.Point(15, 233);
            this.btn_download.Name = "btn_download";
            this.btn_download.Size = new System.Drawing.Size(440, 40);
            this.btn_download.TabIndex = 22;
            this.btn_download.TabStop = false;
            this.btn_download.Text = "  下载最新版本(覆盖本地)";
            this.btn_download.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_download.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_download.UseVisualStyleBackColor = false;
            this.btn_download.Click += new System.EventHandler(this.OnClickDownload);
            // 
            // lab_filename
            // 
            this.lab_filename.AutoSize = true;
            this.lab_filename.BackColor = System.Drawing.Color.White;
            this.lab_filename.Location = new System.Drawing.Point(20, 108);
            this.lab_filename.Name = "lab_filename";
            this.lab_filename.Size = new System.Drawing.Size(59, 12);
            this.lab_filename.TabIndex = 23;
            this.lab_filename.Text = "文件名称:";
            // 
            // txt_filename
            // 
            this.txt_filename.BackColor = System.Drawing.Color.White;
            this.txt_filename.Location = new System.Drawing.Point(120, 108);
            this.txt_filename.Name = "txt_filename";
            this.txt_filename.Size = new System.Drawing.Size(300, 12);
            this.txt_filename.TabIndex = 24;
            this.txt_filename.Text = "test.docx";
            // 
            // btn_diff
            // 
            this.btn_diff.BackColor = System.Drawing.Color.White;
            this.btn_diff.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btn_diff.FlatAppearance.BorderSize = 0;
            this.btn_diff.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btn_diff.Font = new System.Drawing.Font("宋体", 11F);
            this.btn_diff.Image = global::kabala.ui.Properties.Resources.diff;
            this.btn_diff.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_diff.Location = new System.Drawing.Point(15, 319);
            this.btn_diff.Name = "btn_diff";
            this.btn_diff.Size = new System.Drawing.Size(440, 40);
            this.btn_diff.TabIndex = 25;
            this.btn_diff.TabStop = false;
            this.btn_diff.Text = "  与云端文件对比";
            this.btn_diff.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btn_diff.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.btn_diff.UseVisualStyleBackColor = false;
            this.btn_diff.Click += new System.EventHandler(this.OnClickDiff);
            // 
            // kDialog1
            // 
            this.kDialog1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.kDialog1.Location = new System.Drawing.Point(0, 0);
            this.kDialog1.Margin = new System.Windows.Forms.Padding(0);
            this.kDialog1.Name = "kDialog1";
            this.kDialog1.Size = new System.Drawing.Size(470, 430);
            this.kDialog1.TabIndex = 26;
            // 
            // OpenConflictDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(248)))), ((int)(((byte)(248)))), ((int)(((byte)(249)))));
            this.ClientSize = new System.Drawing.Size(470, 430);
            this.Controls.Add(this.btn_diff);
            this.Controls.Add(this.txt_filename);
            this.Controls.Add(this.lab_filename);
            this.Controls.Add(this.btn_download);
            this.Controls.Add(this.txt_msg);
            this.Controls.Add(this.btn_upload);
            this.Controls.Add(this.btn_open);
            this.Controls.Add(this.txt_sourceversion);
            this.Controls.Add(this.lab_localversion);
            this.Controls.Add(this.txt_mtime);
            this.Controls.Add(this.lab_mtime);
            this.Controls.Add(this.txt_editor);
            this.Controls.Add(this.lab_editor);
            this.Controls.Add(this.txt_version);
            this.Controls.Add(this.lab_version);
            this.Controls.Add(this.kDialog1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "OpenConflictDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "File Conflict";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.BaseShellForm_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OpenConflictForm_MouseDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lab_version;
        private System.Windows.Forms.Label txt_version;
        private System.Windows.Forms.Label lab_editor;
        private System.Windows.Forms.Label txt_editor;
        private System.Windows.Forms.Label lab_mtime;
        private System.Windows.Forms.Label txt_mtime;
        private System.Windows.Forms.Label lab_localversion;
        private System.Windows.Forms.Label txt_sourceversion;
        private System.Windows.Forms.Button btn_open;
        private System.Windows.Forms.Button btn_upload;
        private System.Windows.Forms.Label txt_msg;
        private System.Windows.Forms.Button btn_download;
        private System.Windows.Forms.Label lab_filename;
        private System.Windows.Forms.Label txt_filename;
        private System.Windows.Forms.Button btn_diff;
        /// <summary>
        /// Docked to fill the form, it draws the custom title bar whose events are handled by the
        /// callback set in the constructor.
        /// </summary>
        private KDialog kDialog1;

    }
}
