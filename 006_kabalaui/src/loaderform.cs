/*
 * Shows a small borderless, always-on-top window with an opaque layer while an action runs on a
 * background thread. When the action ends, the window is closed and disposed from the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using commons;


namespace kabala.ui
{
    public partial class LoaderForm : Form
    {
        OpaqueCommand cmd = new OpaqueCommand();
        public LoaderForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The action runs on a new thread. The overlay form closes when it ends; if it throws,
        /// the error is logged too.
        /// </summary>
        public void Loader(LoaderAction action)
        {
            LoaderForm loader = this;
            new System.Threading.Thread(new System.Threading.ThreadStart(() => {
                try
                {
                    try
                    {
                        action.Invoke();
                    }
                    finally
                    {
                        // Invoke moves the teardown to the thread that owns the form, the only
                        // thread allowed to touch its controls. It needs the form's handle, so the
                        // form must already be shown; otherwise Invoke throws and only a log entry
                        // remains.
                        loader.Invoke(new MethodInvoker(() => {
                            cmd.HideOpaqueLayer();
                            loader.Hide();
                            loader.Close();
                            loader.Dispose();
                        }));
                    }
                }
                catch (Exception ex)
                {
                    com.zalsalio.kabala.commons.KLogs.error(ex);
                }
            })).Start();
        }
        private void panel1_Paint(object sender, PaintEventArgs e)
        {

        }

        private void LoaderForm_Load(object sender, EventArgs e)
        {
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.TopLevel = true;
            this.ShowInTaskbar = true;
            this.Width = 48;
            this.Height = 48;
            this.BackColor = Color.White;
            // Centres the window on the primary screen's working area: with 1920 x 1040 free, Left
            // is (1920 - 48) / 2 = 936.
            this.Left = (Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2;
            this.Top = (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2;
            cmd.ShowOpaqueLayer(panel1, 125, true);
        }

        public delegate void LoaderAction();
    }
}
