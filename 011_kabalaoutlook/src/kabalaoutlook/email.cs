/*
 * Form that writes a mail's header fields, its body and a list of chosen user paths into a text
 * file and uploads that file to a drive folder. button2 fixes the target folder and reveals the
 * recipient controls, button3 adds users picked from the user tree to listView1, and button1
 * writes and uploads the file. The mail must be supplied through setMailItem before button1 runs,
 * since button1 reads its fields. Column 0 of the list holds a display name that the user may
 * rename, and column 1 holds the drive path that goes into the file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using kabala.sdk;
using com.zalsalio.kabala.commons;
using kabala.sdk.components;
using kabala.sdk.bean;
using bratevio;

namespace kabalaoutlook
{
    public partial class email : Form
    {
        private Microsoft.Office.Interop.Outlook.MailItem mailItem;
        /// <summary>
        /// Holds the node of the last path handled by button3_Click; each added path overwrites it.
        /// </summary>
        private Spacenode spacenode;

        public email()
        {
            // Starts with the space-side icon highlighted, matching the state
            // radioButton1_CheckedChanged sets.
            InitializeComponent();
            pictureBox_spaceNormal.Visible = false;
            pictureBox_spaceHighlight.Visible = true;
            pictureBox_localNormal.Visible = true;
            pictureBox_localHighlight.Visible = false;
        }

        public void setMailItem(Microsoft.Office.Interop.Outlook.MailItem mailItem)
        {
            this.mailItem = mailItem;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // Users can only be added when the path box names an existing folder node; for a file
            // or an unknown path the click does nothing.
            var obj = KabalaSpace.getspacenode(textBoxpath.Text);
            if(obj==null || obj.isfile)
            {
                return;
            }
            // Paths already in column 1 are handed to the picker together with the current folder.
            ArrayList list = new ArrayList();
            foreach(ListViewItem item in this.listView1.Items)
            {
                list.Add(item.SubItems[1].Text);
            }
            ITCBrowserDialog d = new ITCBrowserDialog("选择人员", this.textBoxpath.Text, new string[] { KDriverSpaceManager.DRIVER_USER_PATH }, list, true, false, false, false, false);

            DialogResult flag = d.ShowDialog();

            if (flag != DialogResult.OK)
            {
                return;
            }
            List<object> paths = d.getSpacePaths();

            foreach (string path in paths)
            {
                spacenode = KabalaSpace.getnode(path);
                
                String name = null, nickname = null;
                if (spacenode != null && spacenode.extend != null)
                {
                    name = spacenode.extend.name;
                    nickname = spacenode.extend.nickname;
                }
                // The display name prefers the nickname, then the account name, then the last
                // segment of the path; if all are empty, this path and any paths after it are not
                // added.
                var fieldname = string.IsNullOrEmpty(nickname) ? name : nickname;

                if (string.IsNullOrEmpty(fieldname))
                {
                    fieldname = com.zalsalio.kabala.commons.KFileTools.getName(path);
                }
                if(fieldname==null)
                {
                    return;
                }

                string[] item = { fieldname, path };
                ListViewItem litem = new ListViewItem(item);
                listView1.Items.Add(litem);
            }
        }

        private void email_Load(object sender, EventArgs e)
        {
            
        }

        private void 删除ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Removes only the first selected row.
            listView1.SelectedItems[0].Remove();
        }
        

        private void 重命名ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MyInputDialog dialog = new MyInputDialog("重命名", "请输入新名称：", listView1.SelectedItems[0].Text);
            // The rename is applied only on OK with a non-empty value, and only to column 0, so
            // the stored path is kept.
            if (dialog.ShowDialog() == DialogResult.OK && dialog.Value.Length > 0)
            {
                listView1.SelectedItems[0].Text = dialog.Value;
            }
            dialog.Dispose();
        }

        private void 新建联系人ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The picker's result is not used after it closes, so confirming it changes nothing on
            // this form.
            ITCBrowserDialog d = new ITCBrowserDialog("选择分组以及人员", null, new string[]{KDriverSpaceManager.DRIVER_USER_PATH}, new ArrayList(), false, true, true, false, false);
            DialogResult flag = d.ShowDialog();

            if (flag != DialogResult.OK)
            {
                return;
            }
            
        }

        private void 新建联系组ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DirectoryNode d = new DirectoryNode();
            d.Show();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // The form is hidden before the work starts; it is closed on success, while on failure
            // only the error is shown.
            Hide();
            string path = System.IO.Path.GetTempPath();
            string filedir = path + System.IO.Path.GetRandomFileName();
            com.zalsalio.kabala.commons.KFileTools.createDirs(filedir);
            String filename = com.zalsalio.kabala.commons.KStringTools.parseNameString(mailItem.Subject) + ".txt";
            String filepath = null;
            String uploadpath = this.textBoxpath.Text+"/" +filename;
            try
            {
                filepath = filedir + "\\" + System.IO.Path.GetFileName(filename);
                String smails = null;
                // Selecting row 0 makes the condition below always true, so every row is written.
                // With no rows, Items[0] throws and the outer catch shows the error.
                listView1.Items[0].Selected = true;
                // Each path is followed by a line break and each path after the first is prefixed
                // with ";", so rows "a" and "b" give "a\r\n;b\r\n".
                foreach (ListViewItem listViewItem in listView1.Items[0].Selected ? (IEnumerable)listView1.Items : listView1.SelectedItems)
                {
                    if (listViewItem == listView1.Items[0])
                    {
                        smails = listViewItem.SubItems[1].Text;
                    }
                    else
                    {
                        smails = smails + ";" + listViewItem.SubItems[1].Text;
                    }
                    smails = smails + "\r\n";
                }

                System.IO.StreamWriter f = System.IO.File.CreateText(filepath);

                f.WriteLine("收件人：" + mailItem.To);
                f.WriteLine("抄送人：" + mailItem.CC);
                f.WriteLine("密送人：" + mailItem.BCC);
                f.WriteLine("发件人：" + mailItem.SendUsingAccount?.DisplayName);
                f.WriteLine("发件人邮箱：" + mailItem.SenderEmailAddress);
                f.WriteLine("邮件主题：" + mailItem.Subject);
                f.WriteLine("发送日期：" + mailItem.SentOn);

                f.WriteLine("以下邮箱转存到空间：" + smails);
                f.WriteLine("邮件正文：\r\n" + mailItem.Body);
                f.Flush();
                f.Dispose();


                // The whole text file is read back and sent Base64-encoded in one upload call.
                KabalaSpace.upload(uploadpath, System.Convert.ToBase64String(KFileTools.ReadFile(filepath)), "", "");
                try
                {
                    MailControl.getIPCService().RefershDriverCache(uploadpath);
                }
                catch (Exception ee)
                {
                    KLogs.error(ee);
                }
                KDialogTools.Info("邮件信息转存成功", "提示");
                // The temporary folder is removed on both the success path and the error path.
                KFileTools.deleteSeedDriver(filedir);
                this.Close();
            }
            catch (Exception ee)
            {
                KFileTools.deleteSeedDriver(filedir);
                KDialogTools.Error(ee.Message);
            }

        }

        private void listView1_MouseClick(object sender, MouseEventArgs e)
        {
            // Any click on the list switches the context menu to the row actions, rename and
            // delete, and hides the create entries.
            listView1.ContextMenuStrip = contextMenuStrip1;
            重命名ToolStripMenuItem.Visible = true;
            删除ToolStripMenuItem.Visible = true;
            新建联系人ToolStripMenuItem.Visible = false;
            新建联系组ToolStripMenuItem.Visible = false;
        }

        private void button2_Click(object sender, EventArgs e)
        {
            if (radioButton1.Checked)
            {
                // The first radio button targets a fixed folder in the personal space; otherwise
                // the local-drive root is used.
                textBoxpath.Text = "空间/个人/看客办公/邮件";
            }
            else
            {
                textBoxpath.Text = KDriverSpaceManager.DRIVER_LOCAL_PATH;
            }
            groupBoxRecipientSetting.Show();
            groupBoxAddMail.Show();
            button1.Show();
            // The form grows to make room for the groups that were just shown.
            this.Size = new Size(427, 420);
        }

        private void panel1_MouseEnter(object sender, EventArgs e)
        {
            panel1.BackColor = Color.FromArgb(235, 235, 235);
        }

        private void panel1_MouseLeave(object sender, EventArgs e)
        {
            panel1.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void panel2_MouseEnter(object sender, EventArgs e)
        {
            panel2.BackColor = Color.FromArgb(235, 235, 235);
        }

        private void panel2_MouseLeave(object sender, EventArgs e)
        {
            panel2.BackColor = Color.FromArgb(255, 255, 255);
        }

        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            pictureBox_spaceNormal.Visible = false;
            pictureBox_spaceHighlight.Visible = true;
            pictureBox_localNormal.Visible = true;
            pictureBox_localHighlight.Visible = false;
        }

        private void radioButton2_CheckedChanged(object sender, EventArgs e)
        {
            pictureBox_spaceNormal.Visible = true;
            pictureBox_spaceHighlight.Visible = false;
            pictureBox_localNormal.Visible = false;
            pictureBox_localHighlight.Visible = true;
        }
    }
}
