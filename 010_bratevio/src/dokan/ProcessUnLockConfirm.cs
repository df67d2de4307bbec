using System;
using System.Drawing;
using System.Windows.Forms;
using kabala.sdk.bean;
using kabala.ui;

namespace bratevio.dokan
{
    /// <summary>
    /// Asks how to release the user's own lock when the cached copy differs from the server's
    /// (DokanContextMenu.InvokeFileUnLockCommand): "上传并解锁" returns OK, "直接解锁" (the
    /// local changes are not uploaded) returns Yes, "取消" or closing returns Cancel.
    /// </summary>
    class ProcessUnLockConfirm : Form
    {
        public ProcessUnLockConfirm(Spacenode node)
        {
            KDialog kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.SetTitle("解锁文件");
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
            msg.Size = new Size(430, 70);
            msg.Text = node.getShowName() + "\n\n本地缓存已修改,与云端文件不一致。";
            Controls.Add(msg);

            Button btn_upload = new Button();
            btn_upload.Text = "上传并解锁";
            btn_upload.Location = new Point(140, msg.Bottom + 10);
            btn_upload.Size = new Size(100, 30);
            btn_upload.DialogResult = DialogResult.OK;
            KDialog.WrapperActionButton(btn_upload);
            Controls.Add(btn_upload);

            Button btn_unlock = new Button();
            btn_unlock.Text = "直接解锁";
            btn_unlock.Location = new Point(250, msg.Bottom + 10);
            btn_unlock.Size = new Size(100, 30);
            btn_unlock.DialogResult = DialogResult.Yes;
            KDialog.WrapperDefaultButton(btn_unlock);
            Controls.Add(btn_unlock);

            Button btn_cancel = new Button();
            btn_cancel.Text = "取消";
            btn_cancel.Location = new Point(360, msg.Bottom + 10);
            btn_cancel.Size = new Size(90, 30);
            btn_cancel.DialogResult = DialogResult.Cancel;
            KDialog.WrapperDefaultButton(btn_cancel);
            Controls.Add(btn_cancel);

            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            ClientSize = new Size(470, btn_upload.Bottom + 15);
            TopMost = true;
            ShowInTaskbar = true;
            Text = "解锁文件";
        }
    }
}
