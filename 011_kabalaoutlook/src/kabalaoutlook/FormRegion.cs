/*
 * A docked flow panel gets one button per job, each added through addButton. Each button's
 * delegate reads Outlook's state only when clicked. So the mail or selection it uses is the one
 * current at the click, not when the region was built.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace kabalaoutlook
{
    /// <summary>
    /// The add-in's region in Outlook's windows: one button per job of MailControl. The insert jobs
    /// and the recipients summary work on the mail being written (the inspector's item), the save
    /// jobs on the mails selected in the explorer.
    /// </summary>
    class FormRegion : Microsoft.Office.Tools.Outlook.FormRegionBase
    {
        private Microsoft.Office.Interop.Outlook.Application application;

        public FormRegion(Microsoft.Office.Interop.Outlook.Application application)
        {
            this.application = application;
            // The flow panel places the buttons side by side and wraps them when the region is
            // narrow; AutoSize fits each button to its text.
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);
            addButton(panel, "insertlink", "插入云盘文件链接", delegate { MailControl.insertSpaceFile(currentMail(), true); });
            addButton(panel, "insertattachment", "插入云盘文件为附件", delegate { MailControl.insertSpaceFile(currentMail(), false); });
            addButton(panel, "savemsg", "邮件保存到云盘(msg)", delegate { MailControl.SaveEamilToSpace(selectedMails(), "msg"); });
            addButton(panel, "savedoc", "邮件保存到云盘(doc)", delegate { MailControl.SaveEamilToSpace(selectedMails(), "doc"); });
            addButton(panel, "saveattachments", "附件保存到云盘", delegate { MailControl.SaveAsAttachmentToSpace(selectedMails()); });
            addButton(panel, "mailuser", "收件人转存到云盘", delegate { MailControl.insertmailuser(currentMail()); });
        }

        private void addButton(FlowLayoutPanel panel, string name, string text, EventHandler click)
        {
            Button button = new Button();
            // The name stays fixed while the visible text is Chinese.
            button.Name = name;
            button.Text = text;
            button.AutoSize = true;
            button.Click += click;
            panel.Controls.Add(button);
        }

        private MailItem currentMail()
        {
            // The inspector is the foreground compose or read window. If its item is not a mail,
            // such as a meeting, "as" yields null, and that null is what MailControl receives.
            return application.ActiveInspector().CurrentItem as MailItem;
        }

        private List<MailItem> selectedMails()
        {
            List<MailItem> mails = new List<MailItem>();
            // A selection can mix mails with contacts or meetings; only MailItem objects are kept.
            // A selection with no mails gives an empty list, not null.
            foreach (object item in application.ActiveExplorer().Selection)
            {
                if (item is MailItem)
                {
                    mails.Add((MailItem)item);
                }
            }
            return mails;
        }
    }
}
