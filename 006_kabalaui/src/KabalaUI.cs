/*
 * Starts an upload or download job and runs its modal dialogs: the job first runs in a shell form,
 * then, while the job reports error entries, a conflict form is shown, and if the user confirms
 * with OK the shell form is shown again with its second argument set to true. Both launchers
 * return silently on null or empty input.
 */
using com.zalsalio.kabala.commons;
using kabala.sdk.components;
using kabala.ui;
using System.Windows.Forms;

namespace kabala.ui
{
    public class KabalaUI
    {
        public static void ShowUI(JobInterface job)
        {
            var f = new ProcessShellForm(job);
            var tf = new TopForm(f);
            tf.ShowDialog();
            tf.Dispose();
            // stat() is read again on each pass, so the loop stops only when errorDatas is empty
            // or the status becomes BREAK.
            while (job.stat().errorDatas.Count > 0)
            {
                if (job.stat().status == JobStatus.BREAK)
                {
                    break;
                }
                var cf = new ProcessConflictForm(job);
                tf = new TopForm(cf);
                tf.ShowDialog();
                if (cf.DialogResult == DialogResult.OK)
                {
                    tf.Dispose();
                    tf = new TopForm(new ProcessShellForm(job, true));
                    tf.ShowDialog();
                    tf.Dispose();
                }
                else
                {
                    tf.Dispose();
                }
            }
        }
        public static void LanuchUpload(string spacepath, string[] localpaths)
        {
            if (spacepath == null || spacepath.Length == 0 || localpaths == null || localpaths.Length == 0)
            {
                return;
            }
            // The job's local base folder is the parent of the first local path only.
            var f = KFileTools.getParentPath(localpaths[0]);
            ShowUI(new UploadJobImpl(spacepath, f, localpaths));
        }

        public static void LanuchDownload(string spacepath, string[] spacepaths)
        {
            if (spacepath == null || spacepath.Length == 0 || spacepaths == null || spacepaths.Length == 0)
            {
                return;
            }
            ShowUI(new DownloadJobImpl(spacepath, spacepaths));
        }


    }
}
