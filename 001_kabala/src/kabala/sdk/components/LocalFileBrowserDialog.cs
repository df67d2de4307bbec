/*
 * Invisible zero-size host form that runs the system open-file dialog when it loads and exposes
 * the chosen file names. When showBrowserDialog is false, Load creates a second instance with the
 * flag set and copies its names. When the flag is true, Load shows the file dialog in the location
 * CompKits remembers and saves back the parent folder of the first chosen file. The form takes the
 * dialog's DialogResult and closes at once, so callers check IsDialogResultOk before reading
 * SelectFileNames.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components {
    public class LocalFileBrowserDialog :Form{

        private String[] selectpath;
        public Boolean showBrowserDialog;
        public Boolean ismultiselect;


        /// <summary>
        /// This constructor leaves showBrowserDialog false, so loading goes through the
        /// nested-instance branch.
        /// </summary>
        public LocalFileBrowserDialog(Boolean ismultiselect) {
            InitializeComponent();
            this.ismultiselect = ismultiselect;
            this.TopMost = true;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
        }

        public LocalFileBrowserDialog(Boolean showBrowserDialog, Boolean ismultiselect) {
            InitializeComponent();
            this.TopMost = true;
            this.showBrowserDialog = showBrowserDialog;
            this.ismultiselect = ismultiselect;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
        }

        private void LocalFileBrowserDialog_Load(object sender, EventArgs e) {
            if (showBrowserDialog) {
                var fileDialog = new OpenFileDialog();
                // The remembered location is shared with LocalBrowserDialog, so a folder chosen
                // there also becomes the starting directory here.
                fileDialog.Multiselect = ismultiselect;
                String selectpath = CompKits.GetRecordSelected();
                if (KFileTools.isDir(selectpath)) {
                    fileDialog.InitialDirectory = selectpath;
                }
                DialogResult isok = fileDialog.ShowDialog(this);
                if (isok == DialogResult.OK) {
                    // FileNames holds one entry per chosen file, and exactly one when multiselect
                    // is off.
                    this.selectpath = fileDialog.FileNames;
                    if (this.selectpath != null && this.selectpath.Length > 0) {
                        // Only the first file's parent folder is remembered; when several files
                        // are chosen from one folder, this is their common folder.
                        CompKits.SetRecordSelected(KFileTools.getParentPath(this.selectpath[0]));
                    }
                }
                this.DialogResult = isok;
                this.Close();
            } else {
                LocalFileBrowserDialog lbd = new LocalFileBrowserDialog(true,true);
                DialogResult isok = lbd.ShowDialog(this);
                if (isok == DialogResult.OK) {
                    this.selectpath = lbd.SelectFileNames();
                }
                this.DialogResult = isok;
                this.Close();
            }
        }

        private void btn_cancel_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        } 

        /// <summary>
        /// Null until a dialog returns OK.
        /// </summary>
        public String[] SelectFileNames() {
            return selectpath;
        }

        public Boolean IsDialogResultOk() {
            return (this.DialogResult == DialogResult.OK);
        }

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(Boolean disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent() {
            SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 12f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Name = "KabalaBrowserDialog";
            this.Text = "KabalaBrowserDialog";
            this.Load += new System.EventHandler(this.LocalFileBrowserDialog_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;
    }
}
