using System;
using System.Drawing;
using System.Windows.Forms;
using com.zalsalio.kabala.commons;

namespace kabala.ui
{
    /// <summary>
    /// Asks how to handle one conflict of a job. Each choice is a button with an icon (a path
    /// under the exe folder, e.g. "/icon/skip.png"); ShowDialog returns OK for the first button,
    /// Yes for the second, No for the third, Cancel when the dialog is closed. isRemenberMe tells
    /// whether the user wants the answer kept for the job's next conflicts.
    /// </summary>
    public class ProcessMsgForm : Form
    {
        private static readonly DialogResult[] results = { DialogResult.OK, DialogResult.Yes, DialogResult.No };

        private KDialog kDialog1;
        private Label lab_msg;
        private CheckBox chk_remember;

        public ProcessMsgForm(string title, string msg, string icon1, string text1, string icon2, string text2)
            : this(title, msg, new string[] { icon1, icon2 }, new string[] { text1, text2 }, true)
        {
        }

        public ProcessMsgForm(string title, string msg, string icon1, string text1, string icon2, string text2,
            string icon3, string text3, bool remember)
            : this(title, msg, new string[] { icon1, icon2, icon3 }, new string[] { text1, text2, text3 }, remember)
        {
        }

        private ProcessMsgForm(string title, string msg, string[] icons, string[] texts, bool remember)
        {
            kDialog1 = new KDialog();
            kDialog1.Dock = DockStyle.Fill;
            kDialog1.SetTitle(title);
            kDialog1.setCallback(delegate (KDialog.DialogEventId id, object args)
            {
                if (id == KDialog.DialogEventId.Min)
                {
                    WindowState = FormWindowState.Minimized;
                }
                else
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            });

            lab_msg = new Label();
            lab_msg.Text = msg;
            lab_msg.BackColor = Color.White;
            lab_msg.Location = new Point(20, KDialog.TitleHeight + 10);
            lab_msg.Size = new Size(430, 60);
            lab_msg.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(lab_msg);

            int top = lab_msg.Bottom + 5;
            for (int i = 0; i < texts.Length; i++)
            {
                Button button = new Button();
                button.Text = "  " + texts[i];
                button.Image = loadIcon(icons[i]);
                button.ImageAlign = ContentAlignment.MiddleLeft;
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
                button.Location = new Point(15, top);
                button.Size = new Size(440, 40);
                button.DialogResult = results[i];
                KDialog.WrapperButton(button);
                Controls.Add(button);
                top = button.Bottom + 5;
            }

            chk_remember = new CheckBox();
            chk_remember.Text = "为之后的冲突记住本次选择";
            chk_remember.BackColor = Color.White;
            chk_remember.Location = new Point(20, top + 5);
            chk_remember.AutoSize = true;
            chk_remember.Visible = remember;
            Controls.Add(chk_remember);

            Controls.Add(kDialog1);
            KDialog.WrapperForm(this);
            ClientSize = new Size(470, top + 40);
            TopMost = true;
            ShowInTaskbar = true;
            Text = title;
        }

        /// <summary>The icon file under the exe folder, or no image when it is missing.</summary>
        private static Image loadIcon(string icon)
        {
            string path = KFileTools.parsePath(KCommonTools.getExeParentPath() + "/" + icon);
            return KFileTools.isFile(path) ? Image.FromFile(path) : null;
        }

        public bool isRemenberMe()
        {
            return chk_remember.Checked;
        }
    }
}
