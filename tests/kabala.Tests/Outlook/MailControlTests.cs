/*
 * Runs the Outlook add-in's MailControl jobs and its contact form against the test server,
 * answering their dialogs from the test thread as a user would. Each job that shows a window runs
 * on a thread from JobWindows.Start. The test waits for the picker, input dialog or message box,
 * acts on its controls through Invoke, then joins the thread within JobWindows.Timeout. The
 * constructor registers a fake client install under ProcPath, and Dispose removes that value and
 * resets the data home. The login tests end the add-in's session first, so loadConfig has to rely
 * on the login the client saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using bratevio;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.components;
using kabala.Tests.Commons;
using kabala.Tests.Sdk;
using kabala.Tests.Ui;
using kabalaoutlook;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace kabala.Tests.Outlook
{
    /// <summary>
    /// MailControl, the add-in's jobs, against the replacement server: the login it takes over from
    /// the client's user.xml, and the save jobs, their dialogs answered as a user does.
    /// </summary>
    [Collection("sdk")]
    public class MailControlTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture fx;
        private readonly string install;

        public MailControlTests(ServerFixture fx)
        {
            this.fx = fx;
            // The client's install folder as the installer registers it, and TEMP as Windows sets it.
            install = TestHome.Dir("install-" + Guid.NewGuid().ToString("N"));
            // An empty file is enough, since only its path is written to the registry below.
            File.WriteAllText(Path.Combine(install, "bratevio.exe"), "");
            KRegistryTools.SetRegistryValue(RegistryHive.LocalMachine, "SOFTWARE\\bratevio", "ProcPath", Path.Combine(install, "bratevio.exe"));
            Environment.SetEnvironmentVariable("TEMP", TestHome.Dir("temp"));
        }

        /// <summary>The add-in's own session is over, so loadConfig turns to the client's saved login.</summary>
        private void EndSession()
        {
            fx.Use(fx.Login("admin", "admin123"));
            // The fresh session is ended on the server. isInitKabala is static and may be set by
            // an earlier test, so it is reset too.
            KabalaSession.destory();
            MailControl.isInitKabala = false;
        }

        [Fact]
        public void LoadConfigAsksForTheClientsLoginWhenNoneIsSaved()
        {
            EndSession();
            bool loaded = true;

            // loadConfig waits on a message box, so it runs on its own thread while this thread
            // answers it. loaded starts true, so the last assert proves it returned false.
            Thread t = JobWindows.Start(() => loaded = MailControl.loadConfig());

            // The text is matched exactly, and answering closes the box so the job thread can
            // finish.
            Assert.Equal("请使用云盘客户端登录后使用", AnswerMessage());
            Assert.True(t.Join(JobWindows.Timeout));
            Assert.False(loaded);
        }

        [Fact]
        public void LoadConfigTakesOverTheLoginTheClientSaved()
        {
            EndSession();
            Session saved = fx.Login("admin", "admin123");
            // saveLoginData writes into the data home set here, inside the fake install folder.
            commons.KUserProfile.SetRunDataHome(install + "/datas");
            ConfigManager.saveLoginData("http://", new Uri(fx.Endpoint).Authority, "admin", "admin123", "Password", JsonConvert.SerializeObject(saved));

            // No thread is needed here: with a saved, live session loadConfig shows no box and
            // returns directly.
            Assert.True(MailControl.loadConfig());
            Assert.Equal(saved.accesskey.accesskeyid, KabalaSession.getAccesskeyid());
        }

        [Fact]
        public void LoadConfigAsksForTheClientsLoginAfterItSignedOut()
        {
            EndSession();
            commons.KUserProfile.SetRunDataHome(install + "/datas");
            ConfigManager.saveLoginData("http://", new Uri(fx.Endpoint).Authority, "admin", "admin123", "Password", JsonConvert.SerializeObject(fx.Login("admin", "admin123")));
            // The client's sign-out or exit: user.xml stays, its session emptied.
            ConfigManager.destoryLogin();
            bool loaded = true;

            Thread t = JobWindows.Start(() => loaded = MailControl.loadConfig());

            Assert.Equal("请使用云盘客户端登录后使用", AnswerMessage());
            Assert.True(t.Join(JobWindows.Timeout));
            Assert.False(loaded);
        }

        [Fact]
        public void SaveMailsAsMsgPutsEachMailInTheChosenFolder()
        {
            string folder = NewFolder();
            // A subject with characters a name cannot hold is saved under a name without them.
            List<MailItem> mails = new List<MailItem> { Mail("mail one"), Mail("mail two"), Mail("re: 1/2") };

            // Both ":" and "/" in "re: 1/2" turn into a space each, which gives "re  1 2.msg" with
            // two spaces after "re".
            Thread t = JobWindows.Start(() => MailControl.SaveEamilToSpace(mails, "msg"));
            // Called after Start so the picker it waits for can appear. It selects the target
            // folder and presses OK from this thread.
            PickFolder(folder);

            Assert.Equal("邮件归档成功", AnswerMessage());
            Assert.True(t.Join(JobWindows.Timeout));
            // Names are sorted before comparing, so the check does not depend on the order listdir
            // returns.
            Assert.Equal(new[] { "mail one.msg", "mail two.msg", "re  1 2.msg" }, KabalaSpace.listdir(folder, true, true, true).Select(n => KFileTools.getName(n.path)).OrderBy(n => n));
        }

        [Fact]
        public void SaveAttachmentsUploadsTheFilesAndSkipsEmbeddedMails()
        {
            string folder = NewFolder();
            string file = fx.LocalFile("notes.txt", JobTests.Bytes(1000, 21));
            MailItem mail = Mail("with files");
            mail.Attachments.Add(file, Type.Missing, Type.Missing, Type.Missing);
            // The embedded mail is added as olEmbeddeditem. Single below fails if it was uploaded
            // next to notes.txt.
            mail.Attachments.Add(fx.LocalFile("reply.msg", JobTests.Bytes(10, 22)), OlAttachmentType.olEmbeddeditem, Type.Missing, Type.Missing);

            Thread t = JobWindows.Start(() => MailControl.SaveAsAttachmentToSpace(new List<MailItem> { mail }));
            PickFolder(folder);

            Assert.Equal("附件归档成功", AnswerMessage());
            Assert.True(t.Join(JobWindows.Timeout));
            Spacenode node = KabalaSpace.listdir(folder, true, true, false).Single();
            Assert.Equal(Path.GetFileName(file), KFileTools.getName(node.path));
            Assert.Equal(KFileTools.getMD5(file), node.datahash);
        }

        [Fact]
        public void RecipientRenameKeepsTheContactUnderTheNewName()
        {
            string[] names = null;
            // The form is built, filled and driven on the job thread, because the rename handler
            // waits on an input dialog that this thread answers.
            Thread t = JobWindows.Start(() =>
            {
                email form = new email();
                ListView list = All<ListView>(form).Single();
                list.Items.Add(new ListViewItem(new[] { "alice", "@u1/alice" }));
                form.Show();
                Handler("button2_Click").Invoke(form, new object[] { null, EventArgs.Empty }); // the next step shows the list
                list.Items[0].Selected = true;
                Handler("重命名ToolStripMenuItem_Click").Invoke(form, new object[] { null, EventArgs.Empty });
                names = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                form.Dispose();
            });
            MyInputDialog dialog = JobWindows.WaitForm<MyInputDialog>();
            // Set through Invoke because the dialog belongs to the job thread.
            dialog.Invoke((MethodInvoker)(() => dialog.Controls.OfType<TextBox>().Single().Text = "Alice B"));
            JobWindows.Click(dialog, "确定");

            Assert.True(t.Join(JobWindows.Timeout));
            Assert.Equal(new[] { "Alice B" }, names);
        }

        private static MethodInfo Handler(string name)
        {
            // The form's handlers are private, so they are looked up by name. A name that does not
            // match gives null, and Invoke then throws.
            return typeof(email).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private string NewFolder()
        {
            fx.Use(fx.Admin);
            // PickFolder finds the OK button by its text from KLanguage, so the language strings
            // must be loaded before a picker is shown.
            JobWindows.LoadLanguage();
            return KabalaSpace.mkdir("@" + KabalaSession.getAccesskeyUserId() + "/" + Guid.NewGuid().ToString("N"), null).path;
        }

        private static MailItem Mail(string subject)
        {
            return new MailItem { Subject = subject, To = "alice@example.com", Body = subject };
        }

        /// <summary>Selects the folder in the cloud picker and presses OK.</summary>
        private static void PickFolder(string folder)
        {
            KabalaBrowserDialog dialog = JobWindows.WaitForm<KabalaBrowserDialog>();
            bool picked = false;
            // Retries every 50 ms until the timeout, because the button, the tree or the folder
            // node may not be present when the dialog first appears.
            for (DateTime end = DateTime.Now.AddMilliseconds(JobWindows.Timeout); !picked && DateTime.Now < end; Thread.Sleep(50))
            {
                dialog.Invoke((MethodInvoker)(() =>
                {
                    Button ok = All<Button>(dialog).FirstOrDefault(b => b.Text == commons.KLanguage.getValue("k.ok"));
                    // The tree whose root node name plus "/" starts the folder path is the right
                    // one. For example, root "@u1" matches folder "@u1/abc".
                    TreeView tree = All<TreeView>(dialog).FirstOrDefault(v => v.Nodes.Count > 0 && folder.StartsWith(v.Nodes[0].Name + "/"));
                    // Returning without setting picked lets the loop try again after 50 ms.
                    if (ok == null || tree == null || tree.Nodes[0].Nodes[folder] == null) return;
                    ((TabControl)tree.Parent.Parent).SelectedTab = (TabPage)tree.Parent;
                    tree.SelectedNode = tree.Nodes[0].Nodes[folder];
                    ok.PerformClick();
                    picked = true;
                }));
            }
            Assert.True(picked, "the picker did not show " + folder);
        }

        /// <summary>Waits for the message box, presses its button and gives its text.</summary>
        internal static string AnswerMessage()
        {
            Form box = null;
            for (DateTime end = DateTime.Now.AddMilliseconds(JobWindows.Timeout); box == null && DateTime.Now < end; Thread.Sleep(50))
            {
                try
                {
                    // Found by type name, and only once JobWindows.IsShown accepts it, so a box
                    // still opening is passed over.
                    box = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && JobWindows.IsShown(f));
                }
                catch (InvalidOperationException)
                {
                    // the list changed while read: read again
                }
            }
            Assert.NotNull(box);
            string text = null;
            box.Invoke((MethodInvoker)(() =>
            {
                // The shown text is read from the private field msgbox_text, then the first button
                // found is pressed to close the box.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                All<Button>(box)[0].PerformClick();
            }));
            return text;
        }

        /// <summary>
        /// Depth-first walk, parent before children, so the list's order is the order the controls
        /// are met in the tree.
        /// </summary>
        private static List<T> All<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) found.Add((T)c);
                found.AddRange(All<T>(c));
            }
            return found;
        }

        public void Dispose()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey key = machine.OpenSubKey("SOFTWARE\\bratevio", true))
            {
                // false means a value that is already gone raises no error.
                key.DeleteValue("ProcPath", false);
            }
            commons.KUserProfile.SetRunDataHome(TestHome.Dir("datas"));
            TestHome.SetEnv();
        }
    }
}
