// Stands in for Outlook (OUTLOOK.EXE and the Office add-in runtime), not available here: a short host that
// loads the add-in's start class (kabalaoutlook.ThisAddIn) from the dll named first on its command line,
// starts it, shows its form regions in a window, gives it mail items made on the stand-in (stubs/Outlook)
// and presses the region's buttons named on the command line, one after another. It plays the user too:
// it answers the dialogs the jobs open (the cloud pickers: the paths given, then OK; the name prompt and the
// message boxes: OK) and fills in the email form. TEMP points at a folder of its own, removed at the end.
// Like Outlook, it runs the add-in in an AppDomain based in the add-in's folder, with the add-in's .dll.config.
//
//   outlook.exe <kabalaoutlook.dll> [--files "a;b"] [--folder f] [--recipients "a;b"] button...
//
// Paths as the pickers show them, the space's name first ("My files/docs/a.txt"). Buttons: insertlink,
// insertattachment (the --files into the mail being written), savemsg (two selected mails), savedoc (one),
// saveattachments (two mails, the first with two attachments) into --folder, mailuser (the email form: the
// user's own space, the path typed over with --folder, the --recipients added, saved). Prints the mail being
// written after each job and every message box; the exit code is the number of errors thrown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;

namespace outlookhost
{
    static class Program
    {
        static Form window;
        static string[] files = new string[0];
        static string[] recipients = new string[0];
        static string folder = "";
        static string temp;
        static int errors = 0;
        static readonly HashSet<Form> answered = new HashSet<Form>();

        [STAThread]
        static int Main(string[] args)
        {
            temp = Path.Combine(Path.GetTempPath(), "outlook-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                // Outlook runs an add-in in an AppDomain of its own, based in the add-in's folder and
                // configured by its .dll.config: this program runs again in there.
                Directory.CreateDirectory(temp);
                Environment.SetEnvironmentVariable("TEMP", temp);
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationBase = Path.GetDirectoryName(Path.GetFullPath(args[0]));
                setup.ConfigurationFile = Path.GetFullPath(args[0]) + ".config";
                int failed = AppDomain.CreateDomain("kabalaoutlook", null, setup).ExecuteAssembly(Assembly.GetEntryAssembly().Location, args);
                Directory.Delete(temp, true);
                return failed;
            }

            List<string> buttons = new List<string>();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--files") files = args[++i].Split(';');
                else if (args[i] == "--folder") folder = args[++i];
                else if (args[i] == "--recipients") recipients = args[++i].Split(';');
                else buttons.Add(args[i]);
            }

            Microsoft.Office.Interop.Outlook.Application outlook = new Microsoft.Office.Interop.Outlook.Application();
            OutlookAddInBase addIn = (OutlookAddInBase)Activator.CreateInstance(Assembly.LoadFrom(args[0]).GetType("kabalaoutlook.ThisAddIn"));
            addIn.Application = outlook;
            addIn.OnStartup();

            window = new Form();
            window.Text = "Outlook";
            foreach (IFormRegion region in addIn.FormRegions)
            {
                ((Control)region).Dock = DockStyle.Fill;
                window.Controls.Add((Control)region);
            }
            window.Shown += delegate
            {
                new Thread(() => { run(outlook, buttons); window.Invoke((MethodInvoker)window.Close); }).Start();
            };
            System.Windows.Forms.Application.Run(window);
            addIn.OnShutdown();
            return errors;
        }

        static void run(Microsoft.Office.Interop.Outlook.Application outlook, List<string> buttons)
        {
            foreach (string name in buttons)
            {
                MailItem compose = mail(outlook, "weekly report", "please see the files");
                MailItem one = mail(outlook, "mail one", "first mail");
                MailItem two = mail(outlook, "mail two", "second mail");
                foreach (string file in new[] { "notes.txt", "data.csv" })
                {
                    string path = Path.Combine(temp, file);
                    File.WriteAllText(path, file + " of mail one\n");
                    one.Attachments.Add(path, Type.Missing, Type.Missing, Type.Missing);
                }
                outlook.ActiveInspector().CurrentItem = compose;
                Selection selection = outlook.ActiveExplorer().Selection;
                selection.Clear();
                selection.Add(one);
                if (name != "savedoc") selection.Add(two);

                Control[] button = window.Controls.Find(name, true);
                if (button.Length == 0)
                {
                    Console.WriteLine("[outlook] no button " + name);
                    errors++;
                    continue;
                }
                Console.WriteLine("[outlook] press " + name);
                press(window, ((Button)button[0]).PerformClick);
                // a job may leave a window open (the email form): it ends when every window has closed
                for (DateTime end = DateTime.Now.AddMinutes(2); openForms().Count > 0; Thread.Sleep(100))
                {
                    answer();
                    if (DateTime.Now > end)
                    {
                        Console.WriteLine("[outlook] windows still open after " + name);
                        errors++;
                        break;
                    }
                }
                compose.Display(false);
                Console.WriteLine("[outlook] html body: " + compose.HTMLBody);
            }
        }

        static MailItem mail(Microsoft.Office.Interop.Outlook.Application outlook, string subject, string body)
        {
            MailItem mail = (MailItem)outlook.CreateItem(OlItemType.olMailItem);
            mail.Subject = subject;
            mail.To = "alice@example.com";
            mail.CC = "bob@example.com";
            mail.BCC = "";
            mail.SendUsingAccount = new Account { DisplayName = "me@example.com" };
            mail.SenderEmailAddress = "me@example.com";
            mail.SentOn = DateTime.Now;
            mail.Body = body;
            mail.HTMLBody = "<p>" + body + "</p>";
            return mail;
        }

        /// <summary>Runs the action on the control's thread and answers the dialogs it opens until it returns.</summary>
        static void press(Control owner, MethodInvoker action)
        {
            IAsyncResult done = owner.BeginInvoke((MethodInvoker)delegate
            {
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("[outlook] error: " + e);
                    errors++;
                }
            });
            while (!done.IsCompleted)
            {
                answer();
                Thread.Sleep(100);
            }
        }

        static List<Form> openForms()
        {
            return (List<Form>)window.Invoke(new Func<List<Form>>(() =>
                System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != window && f.Visible && !f.IsDisposed).ToList()));
        }

        /// <summary>What the user does in each window that opened since the last look.</summary>
        static void answer()
        {
            foreach (Form form in openForms())
            {
                if (!answered.Add(form)) continue;
                string type = form.GetType().Name;
                if (type == "email")
                {
                    fillEmail(form);
                    continue;
                }
                window.Invoke((MethodInvoker)delegate
                {
                    if (type == "KabalaBrowserDialog" || type == "ITCBrowserDialog")
                    {
                        bool several = all<TreeView>(form).Any(t => t.CheckBoxes);
                        pick(form, type == "ITCBrowserDialog" ? recipients : several ? files : new[] { folder });
                    }
                    else if (type == "MyInputDialog")
                    {
                        Console.WriteLine("[outlook] name: " + all<TextBox>(form)[0].Text);
                        ((Button)form.AcceptButton).PerformClick();
                    }
                    else if (type == "MessageBoxForm")
                    {
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Console.WriteLine("[outlook] message: " + (text == null ? form.Text : text.GetValue(form)));
                        all<Button>(form)[0].PerformClick();
                    }
                });
            }
        }

        /// <summary>Opens each path in the picker's tree by the names shown, ticks or selects it, then OK.</summary>
        static void pick(Form dialog, string[] paths)
        {
            foreach (string path in paths)
            {
                string[] names = path.Split('/');
                TreeNode node = null;
                foreach (TreeView tree in all<TreeView>(dialog))
                {
                    node = child(tree.Nodes, names[0]);
                    if (node == null) continue;
                    TabPage page = tree.Parent as TabPage;
                    if (page != null) ((TabControl)page.Parent).SelectedTab = page;
                    for (int i = 1; node != null && i < names.Length; i++)
                    {
                        node.Expand();
                        node = child(node.Nodes, names[i]);
                    }
                    if (node == null) break;
                    if (tree.CheckBoxes)
                    {
                        node.Checked = true;
                        typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0) });
                    }
                    else
                    {
                        tree.SelectedNode = node;
                    }
                    break;
                }
                Console.WriteLine("[outlook] " + (node == null ? "not found: " : "picked: ") + path);
            }
            all<Button>(dialog).First(b => b.Text == "确定").PerformClick();
        }

        static void fillEmail(Form form)
        {
            press(form, delegate
            {
                ((RadioButton)form.Controls.Find("radioButton2", true)[0]).Checked = true;
                ((Button)form.Controls.Find("button2", true)[0]).PerformClick();
                if (folder.Length > 0) form.Controls.Find("textBoxpath", true)[0].Text = folder;
            });
            press(form, ((Button)form.Controls.Find("button3", true)[0]).PerformClick);
            press(form, ((Button)form.Controls.Find("button1", true)[0]).PerformClick);
        }

        static TreeNode child(TreeNodeCollection nodes, string text)
        {
            return nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
        }

        static List<T> all<T>(Control root) where T : Control
        {
            List<T> found = new List<T>();
            foreach (Control c in root.Controls)
            {
                if (c is T) found.Add((T)c);
                found.AddRange(all<T>(c));
            }
            return found;
        }
    }
}
