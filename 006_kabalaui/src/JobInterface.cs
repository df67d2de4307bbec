using System.Windows.Forms;

namespace kabala.ui
{
    /// <summary>
    /// A job that ProcessShellForm runs on its own thread and watches through stat().
    /// </summary>
    public interface JobInterface
    {
        void countFile();
        /// <summary>Runs the whole job; returns when it is over or cancelled.</summary>
        void start();
        JobStat stat();
        void pause();
        void cancel();
        /// <summary>Resumes after pause().</summary>
        void running();
        bool isExit();
        /// <summary>Retries the entries of stat().errorDatas.</summary>
        void handleError();
        void setForm(Form form);
    }
}
