/*
 * Builds a fixed-size, topmost dialog from a locked node: one label with the file name, the lock
 * holder and the lock time, then two buttons. The text of the last line depends on whether a local
 * copy exists. Both buttons close the form through their DialogResult. The title bar's
 * non-minimize events also close it with Cancel, so callers only need to check for Yes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using kabala.sdk;
using kabala.sdk.bean;

namespace kabala.ui
{
    /// <summary>
    /// Tells that another user has locked the file (who and since when) and asks whether to open
    /// it read-only: "只读打开" returns Yes, "取消" or closing returns Cancel.
    /// </summary>
    public class ProcessLockWindow : Form
    {
        private KDialog kDialog1;

        public ProcessLockWindow(Spacenode node, bool localFileExists)
        {
            kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.SetTitle("文件已被锁定");
            // Any event other than minimize closes with Cancel, the same result as the cancel
            // button.
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, object args)
            {
                if (id == KDialog.DialogEventId.Min)
                {
                    WindowState = FormWindowState.Minimized;
                    TopMost = false;
                }
                else
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            });

            Label msg = new Label();
            msg.BackColor = Color.White;
            msg.Location = new Point(20, KDialog.TitleHeight + 15);
            msg.Size = new Size(430, 90);
            // Lock holder and time come from node.lockuser and node.locktime; localFileExists only
            // picks the wording of the last line.
            msg.Text = node.getShowName() + "\n\n"
                + "已被 " + KabalaApis.getUidName(node.lockuser) + " 于 " + KabalaSession.formatShowTime(node.locktime) + " 锁定编辑。\n"
                + (localFileExists ? "将以只读方式打开本地副本。" : "将下载最新版本并以只读方式打开。");
            Controls.Add(msg);

            Button btn_open = new Button();
            btn_open.Text = "只读打开";
            btn_open.Location = new Point(270, msg.Bottom + 10);
            btn_open.Size = new Size(85, 30);
            // Setting DialogResult on the button is enough to close a modal form with Yes; no
            // Click handler is needed.
            btn_open.DialogResult = DialogResult.Yes;
            KDialog.WrapperActionButton(btn_open);
            Controls.Add(btn_open);

            Button btn_cancel = new Button();
            btn_cancel.Text = "取消";
            btn_cancel.Location = new Point(365, msg.Bottom + 10);
            btn_cancel.Size = new Size(85, 30);
            btn_cancel.DialogResult = DialogResult.Cancel;
            KDialog.WrapperDefaultButton(btn_cancel);
            Controls.Add(btn_cancel);

            // Added last, so the filling frame is at the back of the z-order and the label and
            // buttons stay visible over it.
            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            // Height is the buttons' bottom plus a 15-pixel margin.
            ClientSize = new Size(470, btn_open.Bottom + 15);
            TopMost = true;
            ShowInTaskbar = true;
            Text = "文件已被锁定";
        }
    }
}
