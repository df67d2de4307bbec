using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;
using kabala.ui;
using Xunit;

namespace kabala.Tests.Ui
{
    /// <summary>Starts jobs as the programs do (KabalaUI.ShowUI on a UI thread of its own) and finds the windows they open.</summary>
    public static class JobWindows
    {
        public const int Timeout = 30000;

        /// <summary>The language texts the windows show, from the output folder (the exe folder of the programs).</summary>
        public static void LoadLanguage()
        {
            commons.KLanguage.initLanguage(KCommonTools.getExeParentPath(), "zh-CN");
            Assert.NotEmpty(commons.KLanguage.getValue("k.conflictremind"));
        }

        /// <summary>Runs the action on a new STA thread, as the programs' threads that call ShowUI.</summary>
        public static Thread Start(Action action)
        {
            Thread t = new Thread(() => action());
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        /// <summary>Waits until the job's windows have closed by themselves; fails with the job's errors otherwise.</summary>
        public static JobStat Finish(Thread t, JobInterface job)
        {
            Assert.True(t.Join(Timeout), "job window still open: " + string.Join("; ", job.stat().errorDatas.Select(d => string.Join(" | ", d))));
            return job.stat();
        }

        public static JobStat ShowUI(JobInterface job)
        {
            return Finish(Start(() => KabalaUI.ShowUI(job)), job);
        }

        private static readonly FieldInfo ShownRaised = typeof(Form).GetField("shown_raised", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Mono's form is Visible while its Load runs and its window is mapped, and raises Shown after that. A click in
        /// between closes the form inside its own show, which can leave the X driver waiting for ever.
        /// </summary>
        public static bool IsShown(Form f)
        {
            return f.IsHandleCreated && f.Visible && (bool)ShownRaised.GetValue(f);
        }

        /// <summary>The first open form of type T that is shown, polled until Timeout.</summary>
        public static T WaitForm<T>() where T : Form
        {
            DateTime end = DateTime.Now.AddMilliseconds(Timeout);
            while (DateTime.Now < end)
            {
                T form = null;
                try
                {
                    form = Application.OpenForms.OfType<T>().FirstOrDefault(IsShown);
                }
                catch (InvalidOperationException)
                {
                    // the list changed while read: read again
                }
                if (form != null) return form;
                Thread.Sleep(50);
            }
            throw new TimeoutException(typeof(T).Name + " did not open");
        }

        /// <summary>Presses the form's button with that text on the form's own thread.</summary>
        public static void Click(Form form, string text)
        {
            form.Invoke((MethodInvoker)(() =>
            {
                Button button = form.Controls.OfType<Button>().Single(b => b.Text.Trim() == text);
                button.PerformClick();
            }));
        }
    }
}
