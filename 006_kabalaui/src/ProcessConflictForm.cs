/*
 * Builds a modal dialog from the job's stat() at construction: a two-column list of failed files
 * and a row of buttons under it. Retry and details close the form through their DialogResult
 * alone. Give-up, and any title-bar event other than minimize, go through giveUp, which marks the
 * job BREAK before closing. The list and the title count are filled once and are not refreshed
 * while the form is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// Lists the files a job failed on (job.stat().errorDatas: path, error) once the job is over.
    /// "重试" returns OK (the caller retries them); "放弃" or closing sets the job's status to
    /// BREAK and returns Cancel; "详情" (shown after ShowErrorInParentWindow(true)) returns Yes
    /// for the caller to show the errors itself.
    /// </summary>
    public class ProcessConflictForm : Form
    {
        private JobInterface job;
        private KDialog kDialog1;
        private ListView list;
        private Button btn_retry;
        private Button btn_giveup;
        private Button btn_detail;

        public ProcessConflictForm(JobInterface job)
        {
            this.job = job;
            JobStat stat = job.stat();

            kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            // The count is taken from errorDatas once, here; a job that gains errors later does
            // not change the title.
            kDialog1.SetTitle(stat.title + " - " + stat.errorDatas.Count + " 个文件失败");
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, object args)
            {
                if (id == KDialog.DialogEventId.Min)
                {
                    WindowState = FormWindowState.Minimized;
                    // Clears TopMost on minimize so the window, once restored, no longer stays
                    // above other windows.
                    TopMost = false;
                }
                else
                {
                    // Every event other than minimize, such as the title bar's close, counts as
                    // giving up, so the job still ends up marked BREAK.
                    giveUp();
                }
            });

            list = new ListView();
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            list.Location = new Point(15, KDialog.TitleHeight + 10);
            list.Size = new Size(540, 250);
            list.Columns.Add("文件", 300);
            list.Columns.Add("错误", 220);
            foreach (string[] data in stat.errorDatas.ToArray())
            {
                // Each entry needs at least the path at index 0; an entry holding only a path gets
                // an empty error column.
                list.Items.Add(new ListViewItem(new string[] { data[0], data.Length > 1 ? data[1] : "" }));
            }
            Controls.Add(list);

            // Buttons sit 10 pixels under the list; list.Bottom is TitleHeight + 10 + 250.
            int top = list.Bottom + 10;
            btn_detail = newButton("详情", 15, top);
            btn_detail.DialogResult = DialogResult.Yes;
            btn_detail.Visible = false;
            btn_retry = newButton("重试", 375, top);
            btn_retry.DialogResult = DialogResult.OK;
            btn_giveup = newButton("放弃", 470, top);
            // Give-up has no DialogResult of its own, so the status is always set in giveUp before
            // the form closes.
            btn_giveup.Click += delegate (object sender, EventArgs e) { giveUp(); };
            KDialog.WrapperActionButton(btn_retry);
            KDialog.WrapperDefaultButton(btn_giveup);
            KDialog.WrapperDefaultButton(btn_detail);

            // Added after the list and buttons, so the docked dialog frame is last in Controls and
            // sits behind them in z-order.
            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            // Height follows the buttons: their top plus 30 for the button and 15 of margin.
            ClientSize = new Size(570, btn_retry.Bottom + 15);
            ShowInTaskbar = true;
            Text = stat.title;
        }

        private Button newButton(string text, int left, int top)
        {
            Button button = new Button();
            button.Text = text;
            button.Location = new Point(left, top);
            button.Size = new Size(85, 30);
            Controls.Add(button);
            return button;
        }

        /// <summary>Whether the "详情" button offers the errors to the calling window.</summary>
        public void ShowErrorInParentWindow(bool show)
        {
            btn_detail.Visible = show;
        }

        private void giveUp()
        {
            // Set before closing, so the caller sees BREAK on the job as soon as ShowDialog
            // returns Cancel.
            job.stat().status = JobStatus.BREAK;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
