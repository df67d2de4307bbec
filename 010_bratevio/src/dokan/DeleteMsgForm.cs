using System;
using System.Drawing;
using System.Windows.Forms;
using kabala.ui;

namespace bratevio.dokan
{
    /// <summary>
    /// Asks before cloud items are deleted (KabalaSystemUI.DoDeletes): the message names the
    /// items; "删除" returns OK, "取消" or closing returns Cancel.
    /// </summary>
    class DeleteMsgForm : Form
    {
        public DeleteMsgForm(string title, string msg)
        {
            KDialog kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.SetTitle(title);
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

            Label label = new Label();
            label.BackColor = Color.White;
            label.Location = new Point(20, KDialog.TitleHeight + 15);
            label.Size = new Size(430, 70);
            label.Text = msg;
            Controls.Add(label);

            Button btn_ok = new Button();
            btn_ok.Text = "删除";
            btn_ok.Location = new Point(270, label.Bottom + 10);
            btn_ok.Size = new Size(85, 30);
            btn_ok.DialogResult = DialogResult.OK;
            KDialog.WrapperActionButton(btn_ok);
            Controls.Add(btn_ok);

            Button btn_cancel = new Button();
            btn_cancel.Text = "取消";
            btn_cancel.Location = new Point(365, label.Bottom + 10);
            btn_cancel.Size = new Size(85, 30);
            btn_cancel.DialogResult = DialogResult.Cancel;
            KDialog.WrapperDefaultButton(btn_cancel);
            Controls.Add(btn_cancel);

            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            ClientSize = new Size(470, btn_ok.Bottom + 15);
            ShowInTaskbar = true;
            Text = title;
        }
    }
}
