/*
 * Invisible zero-size host form that runs the system folder picker when it loads and exposes the
 * chosen folder. When showBrowserDialog is false, as after the parameterless constructor, Load
 * opens a second instance with the flag set and copies that instance's result. When the flag is
 * true, Load shows the folder picker itself, seeded from the path CompKits remembers and saving a
 * confirmed choice back there. Either way the form takes on the picker's DialogResult and closes
 * at once.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components {
    public class LocalBrowserDialog :Form{

        public Boolean showBrowserDialog;

        public LocalBrowserDialog() {
            InitializeComponent();
            this.TopMost = true;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
            // The window icon is loaded from logo.ico under the path getExeParentPath returns.
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
        }

        public LocalBrowserDialog(Boolean showBrowserDialog) {
            InitializeComponent();
            this.TopMost = true;
            this.showBrowserDialog = showBrowserDialog;
            this.BringToFront();
            this.Height = 0;
            this.Width = 0;
            this.Hide();
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(KFileTools.parsePath(KCommonTools.getExeParentPath() + "/logo.ico"));
        }

        private void LocalBrowserDialog_Load(object sender, EventArgs e) {
            String selectpath = CompKits.GetRecordSelected();
            if (showBrowserDialog) {
                var folderDialog = new FolderBrowserDialog();
                // Only an existing directory seeds the picker; otherwise it opens at its default
                // location.
                if (KFileTools.isDir(selectpath)) {
                    folderDialog.SelectedPath = selectpath;
                }
                DialogResult isok = folderDialog.ShowDialog(this);
                if (isok == DialogResult.OK) {
                    this.selectpath = folderDialog.SelectedPath;
                    // Only a confirmed selection is remembered, so cancelling keeps the previous
                    // location for the next picker.
                    CompKits.SetRecordSelected(this.selectpath);
                }
                this.DialogResult = isok;
                this.Close();
            } else {
                // The nested instance runs the picker branch above and stores its own result,
                // which is copied out here only on OK.
                LocalBrowserDialog lbd = new LocalBrowserDialog(true);
                DialogResult isok = lbd.ShowDialog(this);
                if (isok == DialogResult.OK) {
                    this.selectpath = lbd.SelectPath();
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
        /// Empty until a picker returns OK.
        /// </summary>
        private String selectpath = "";
        public String SelectPath() {
            return selectpath;
        }

        /// <summary>
        /// Reflects the result copied from the picker during Load.
        /// </summary>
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
            this.Load += new System.EventHandler(this.LocalBrowserDialog_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;
    }
}
