/*
 * Lays out a stack of labels and a progress bar, then refreshes them from job.stat() on a WinForms
 * timer. The job itself runs on a background thread. Both the thread and the timer start in Load,
 * so nothing runs until the form is shown. Pause toggles on the job's own status. Cancel only asks
 * the job to stop, and the form closes itself with OK on the first tick after the thread has
 * ended. It closes with OK whether the job finished, failed or was cancelled.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.ui
{
    /// <summary>
    /// Progress window of a job: runs job.start() (or job.handleError() to retry the errors) on
    /// its own thread, shows job.stat() twice a second, pauses, resumes and cancels the job, and
    /// closes with OK when the job's thread has ended.
    /// </summary>
    public class ProcessShellForm : Form
    {
        private JobInterface job;
        /// <summary>
        /// Picks which job entry point run calls: handleError when true, start otherwise.
        /// </summary>
        private bool retryErrors;
        /// <summary>
        /// Created in the Load handler just before the timer starts, so onTick always finds it
        /// assigned.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// Fully qualified because System.Threading, also imported here, has its own Timer, and the
        /// short name would be ambiguous.
        /// </summary>
        private System.Windows.Forms.Timer timer;

        private KDialog kDialog1;
        private Label lab_src;
        private Label lab_dest;
        private Label lab_number;
        private Label lab_total;
        private Label lab_current;
        private ProgressBar progress;
        private Button btn_pause;
        private Button btn_cancel;

        public ProcessShellForm(JobInterface job) : this(job, false)
        {
        }

        public ProcessShellForm(JobInterface job, bool retryErrors)
        {
            this.job = job;
            this.retryErrors = retryErrors;

            kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, object args)
            {
                if (id == KDialog.DialogEventId.Min)
                {
                    WindowState = FormWindowState.Minimized;
                    TopMost = false;
                }
                else
                {
                    cancelJob();
                }
            });

            // Each newLabel call moves top down by 24: 18 for the label and 6 of gap.
            int top = KDialog.TitleHeight + 15;
            lab_src = newLabel(ref top);
            lab_dest = newLabel(ref top);
            lab_current = newLabel(ref top);
            progress = new ProgressBar();
            progress.Location = new Point(20, top);
            progress.Size = new Size(430, 18);
            progress.Minimum = 0;
            progress.Maximum = 100;
            Controls.Add(progress);
            top = progress.Bottom + 8;
            lab_total = newLabel(ref top);
            lab_number = newLabel(ref top);

            btn_pause = newButton("暂停", 270, top + 5);
            btn_pause.Click += onPause;
            btn_cancel = newButton("取消", 365, top + 5);
            btn_cancel.Click += delegate (object sender, EventArgs e) { cancelJob(); };
            KDialog.WrapperActionButton(btn_pause);
            KDialog.WrapperDefaultButton(btn_cancel);

            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            ClientSize = new Size(470, btn_cancel.Bottom + 15);
            ShowInTaskbar = true;

            // showStat runs once here, so the labels hold the job's state before the first tick
            // 500 ms later.
            job.setForm(this);
            showStat();

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 500;
            timer.Tick += delegate (object sender, EventArgs e) { onTick(); };
            // Starting in Load rather than in the constructor means a form that is built but never
            // shown never runs the job.
            Load += delegate (object sender, EventArgs e)
            {
                worker = new Thread(run);
                // A background thread does not keep the process alive once the UI has exited.
                worker.IsBackground = true;
                worker.Start();
                timer.Start();
            };
        }

        private Label newLabel(ref int top)
        {
            Label label = new Label();
            label.AutoEllipsis = true;
            label.BackColor = Color.White;
            label.Location = new Point(20, top);
            label.Size = new Size(430, 18);
            Controls.Add(label);
            top = label.Bottom + 6;
            return label;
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

        /// <summary>
        /// Exceptions are logged and swallowed; either way the thread ends, and onTick then closes
        /// the form with OK.
        /// </summary>
        private void run()
        {
            try
            {
                if (retryErrors)
                {
                    job.handleError();
                }
                else
                {
                    job.start();
                }
            }
            catch (Exception e)
            {
                KLogs.error(e);
            }
        }

        private void showStat()
        {
            JobStat stat = job.stat();
            kDialog1.SetTitle(stat.title);
            Text = stat.title;
            lab_src.Text = stat.srcpath;
            lab_dest.Text = stat.destpath;
            lab_current.Text = stat.currentprogress;
            lab_total.Text = stat.totalprogress;
            lab_number.Text = stat.totalnumber;
            // Clamped because ProgressBar.Value throws outside Minimum..Maximum. For example, 120
            // shows as 100 and -5 shows as 0.
            progress.Value = Math.Max(0, Math.Min(100, stat.precent));
        }

        private void onTick()
        {
            // The stat is shown before the liveness check, so the job's final state is drawn
            // before the form closes.
            showStat();
            if (!worker.IsAlive)
            {
                timer.Stop();
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void onPause(object sender, EventArgs e)
        {
            // The toggle follows the job's status rather than the button text, so the label is
            // corrected on the next click if the two ever differ.
            if (job.stat().status == JobStatus.PAUSE)
            {
                job.running();
                btn_pause.Text = "暂停";
            }
            else
            {
                job.pause();
                btn_pause.Text = "继续";
            }
        }

        /// <summary>The job stops at its next file; the window closes once its thread has ended.</summary>
        private void cancelJob()
        {
            // The form stays open: both buttons are disabled so cancel cannot be sent twice, and
            // the close comes from onTick once the worker has exited.
            job.cancel();
            btn_pause.Enabled = false;
            btn_cancel.Enabled = false;
            btn_cancel.Text = "取消中";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not in Controls or a components container, so it is disposed here
                // explicitly.
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
