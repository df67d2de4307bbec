/*
 * Shows a given form modally, owned by a hidden, topmost, zero-size host window. When that dialog
 * returns, the host disposes the form if it is not yet disposed and then closes itself.
 */
using System;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components {
	public partial class TopForm : Form {
		Form shellForm;
		public TopForm(Form shellForm) {
			this.InitializeComponent();
			this.shellForm = shellForm;
            this.TopMost = true;
            this.Height = 0;
            this.Width = 0;
            this.Hide();
        }

        private void Form1_Load(object sender, EventArgs e) {
            shellForm.Visible = false;
            shellForm.Owner = this;
            // Blocks until the hosted form closes, so the cleanup below runs only after that.
            shellForm.ShowDialog(this);
            try {
                if (!shellForm.IsDisposed) {
                    KLogs.info("检测到form 没有 Disposed");
                    shellForm.Hide();
                    shellForm.Close();
                    shellForm.Dispose();
                }
            } catch (Exception ex) {
                KLogs.error(ex);
            }
            this.Hide();
            this.Close();
        }

    }
}
