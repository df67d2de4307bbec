using System;
using System.Threading;
using com.zalsalio.kabala.commons;
using kabala.ui;

namespace bratevio.dokan
{
    /// <summary>
    /// The object "dataclient" of page/errordata.html (KabalaSystemUI.ShowErrorDatas): the failed
    /// items of a drive job.
    /// </summary>
    class ErrorDataControl
    {
        private CommonForm form;
        private JobInterface job;

        public ErrorDataControl(CommonForm form, JobInterface job)
        {
            this.form = form;
            this.job = job;
        }

        /// <summary>The job's error rows as JSON: [path, error, destination] each.</summary>
        public string listErrorDatas()
        {
            return KJsonTools.ObjectToJson(job.stat().errorDatas);
        }

        public void closeWindow()
        {
            new Thread(() =>
            {
                form.Invoke((Action)(() =>
                {
                    form.Hide();
                    form.Close();
                    form.Dispose();
                }));
            }).Start();
        }
    }
}
