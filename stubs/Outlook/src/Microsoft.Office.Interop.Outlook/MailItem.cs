// Stands in for Outlook's MailItem (a mail), not served here: a plain class that keeps what is set on it.
// Callers: 009_kwinhelper/src/Program.cs (Attachments.Add, Display(true)); 011_kabalaoutlook/src/kabalaoutlook/
// KabalaRegion.cs (HTMLBody, Attachments, Subject, SaveAs(path, OlSaveAsType)) and email.cs (To, CC, BCC,
// SendUsingAccount, SenderEmailAddress, Subject, SentOn, Body). There is no Outlook window: Display writes the
// mail to Console.Out as one line `[outlook] display: ...`. SaveAs writes the mail as text (headers, the
// attachments' names, a blank line, the body and the HTML body), whatever the format asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        public string Subject { get; set; }

        public string To { get; set; }

        public string CC { get; set; }

        public string BCC { get; set; }

        public Account SendUsingAccount { get; set; }

        public string SenderEmailAddress { get; set; }

        public DateTime SentOn { get; set; }

        public string Body { get; set; }

        public string HTMLBody { get; set; }

        public Attachments Attachments { get; } = new Attachments();

        public void SaveAs(string Path, object Type)
        {
            StringBuilder text = new StringBuilder();
            text.Append("Subject: ").Append(Subject).Append("\r\n");
            text.Append("From: ").Append(SenderEmailAddress).Append("\r\n");
            text.Append("To: ").Append(To).Append("\r\n");
            text.Append("CC: ").Append(CC).Append("\r\n");
            text.Append("BCC: ").Append(BCC).Append("\r\n");
            text.Append("Date: ").Append(SentOn.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            text.Append("Attachments: ").Append(string.Join("; ", attachmentNames(false))).Append("\r\n");
            text.Append("\r\n").Append(Body).Append("\r\n").Append(HTMLBody);
            File.WriteAllText(Path, text.ToString(), Encoding.UTF8);
        }

        public void Display(object Modal)
        {
            Console.Out.WriteLine("[outlook] display: subject=" + Subject + " to=" + To + " attachments=[" + string.Join(", ", attachmentNames(true)) + "]");
        }

        private List<string> attachmentNames(bool paths)
        {
            List<string> names = new List<string>();
            foreach (Attachment attachment in Attachments)
            {
                names.Add(paths ? attachment.path : attachment.FileName);
            }
            return names;
        }
    }
}
