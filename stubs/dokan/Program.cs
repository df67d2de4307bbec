// Stands in for the Dokan driver (stubs/dokan, README.md). On these machines the driver is missing, so
// this program plays it: in a program folder where bratevio.exe has signed in, it signs in from the
// saved user.xml as `bratevio.exe restart` does, builds the drive's file system as
// DokanCtrl.DokanInit does (OnlineFsctrl, RemoteFileSystem, DokanFileSystem, with the write log and
// the job loop that upload), and makes the calls the driver makes for each command of its command
// line, for a calling process it plays. It prints each call's answer. Once the drive is "mounted" it
// starts, as DokanInit does then, the context-menu server (DokanHookSocket) that Explorer's menu
// talks to; the commands it runs open their windows on the main window, so this program keeps one
// (KGlobal.mainWindow, bratevio.exe's window without its page objects), and with `answer` it plays the user
// in those windows. With `offline` first it builds the offline drive instead, as DokanOffline.DokanInit does
// (OfflineFsctrl, OfflineFileSystem on the cache), without signing in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using bratevio;
using bratevio.dokan;
using bratevio.dokan.offline;
using bratevio.driversystem.hook;
using bratevio.filesync;
using com.zalsalio.kabala.commons;
using DokanNet;
using kabala.sdk.bean;
using FileAccess = DokanNet.FileAccess;

namespace dokanhost
{
    static class Program
    {
        private const string Usage =
@"usage: mono dokanhost.exe [offline] command... (run in a program folder where bratevio.exe has signed in)
  offline          (first) the offline drive: the cache and its journal offline.log, no sign-in
  as NAME          the calls come from a new process named NAME (a copy of /bin/sleep), e.g. explorer, notepad
  pid N            the calls come from process N (at start: this program's own process)
  end              ends the process started by as (the write log then replays what it wrote)
  ls PATH          list a folder                 cat PATH          read a file (prints its bytes)
  stat PATH        a file's information and the server's node
  write PATH TEXT  write a file (TEXT, or @localfile for its bytes)
  mkdir PATH       make a folder                 rm PATH           delete a file or folder
  mv PATH NEWPATH  rename or move                wait SECONDS      let the write log and the uploads run
  attrib PATH readonly|normal   set the file's attributes (Explorer's read-only box)
  answer FOLDER    from now on play the user in the windows the context-menu commands open:
                   the first button of a message or question (OK, Yes), FOLDER in the cloud
                   picker (as it shows it: ""My files/dir"") and OK
  cache            open the cache window (the tray's cache item); its page's calls: CEFSTUB_CALLS
PATH is a drive path: \space\dir\file or /space/dir/file (a space is a folder of the root).";

        private static DokanFileSystem fs;
        private static int pid;
        private static Process played;
        private static bool offline;

        [STAThread]
        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 0)
            {
                Console.WriteLine(Usage);
                return 1;
            }
            // The start of bratevio.exe: logs beside the program, settings, language texts, loggers.
            Environment.SetEnvironmentVariable("log4net.homedir", KCommonTools.getExeParentPath() + "/logs");
            KParam.initParam();
            ConfigManager.initParam();
            commons.KLanguage.initLanguage(KParam.DefaultLanguage);
            KGlobal.InitSyslogs();
            if (args[0] == "offline")
            {
                return Offline(args.Skip(1).ToArray());
            }
            if (!LoginControl.renewLogin())
            {
                Console.WriteLine("login failed: sign in with bratevio.exe in this folder first (its saved user.xml)");
                return 2;
            }
            // The drive's part of what runs after login (MainWindow): the task tables and the job
            // loop, which uploads what the write log queues.
            FileSyncDatabase.CreateTableOfNotExist();
            FileJob.Startup();
            // DokanCtrl.DokanInit without the mount.
            DokanCtrl.createSpaceIcon();
            DokanNetStream.Init();
            DokanWritelog.Init();
            fs = new DokanFileSystem(new RemoteFileSystem(new OnlineFsctrl()));
            pid = Process.GetCurrentProcess().Id;
            StartMainWindow();

            int rc = 0;
            try
            {
                Mount();
                // What DokanInit starts once the drive is there.
                DokanHookSocket.StartServer();
                HookWatcher.launcherExplorerWatcher();
                rc = Commands(args);
            }
            finally
            {
                End();
            }
            Environment.Exit(rc);
            return rc;
        }

        /// <summary>
        /// `offline` first: the offline drive as DokanOffline.DokanInit builds it (the login page's
        /// offline mode, LoginControl.startoffline), without signing in (offline: no server): the
        /// last signed-in account of this folder, the cache's store OfflineFileSystem and its
        /// journal OfflineFsctrl (offline.log). Then the same commands.
        /// </summary>
        private static int Offline(string[] args)
        {
            offline = true;
            KGlobal.OfflineMode = true;
            commons.KUserProfile.SetUserAccount(ConfigManager.getLastUserId());
            Environment.SetEnvironmentVariable("leveldb.data.home", commons.KUserProfile.GetAccountLevelDbHome());
            Environment.SetEnvironmentVariable("sqlite.data.home", commons.KUserProfile.GetAccountSQLiteHome());
            Environment.SetEnvironmentVariable("filedb.data.home", commons.KUserProfile.GetAccountFileDbHome());
            fs = new DokanFileSystem(new OfflineFileSystem(DokanPath.GetDokanWorkDirectory(), new OfflineFsctrl()));
            pid = Process.GetCurrentProcess().Id;
            int rc = 0;
            try
            {
                Mount();
                rc = Commands(args);
                // The journal is written by OfflineFsctrl's queue thread, which names the calling
                // process: it is given a moment before that process ends.
                Thread.Sleep(1000);
            }
            finally
            {
                End();
            }
            Environment.Exit(rc);
            return rc;
        }

        private static int Commands(string[] args)
        {
            int rc = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string cmd = args[i];
                string[] a = Take(args, ref i, Arity(cmd));
                if (a == null)
                {
                    Console.WriteLine(Usage);
                    return 1;
                }
                if (!Run(cmd, a))
                {
                    rc = 3;
                }
            }
            return rc;
        }

        private static int Arity(string cmd)
        {
            switch (cmd)
            {
                case "end": case "cache": return 0;
                case "write": case "mv": case "attrib": return 2;
                case "as": case "pid": case "ls": case "cat": case "stat": case "mkdir": case "rm": case "wait": case "answer": return 1;
            }
            return -1;
        }

        private static string[] Take(string[] args, ref int i, int n)
        {
            if (n < 0 || i + n > args.Length - 1)
            {
                return null;
            }
            string[] a = new string[n];
            Array.Copy(args, i + 1, a, 0, n);
            i += n;
            return a;
        }

        private static string DokanPathOf(string path)
        {
            string p = path.Replace('/', '\\');
            return p.StartsWith("\\") ? p : "\\" + p;
        }

        private static MockDokanFileInfo Info(bool isDirectory)
        {
            return new MockDokanFileInfo() { ProcessId = pid, IsDirectory = isDirectory };
        }

        private static bool Ok(NtStatus status)
        {
            return status == DokanResult.Success || status == DokanResult.AlreadyExists;
        }

        /// <summary>The status's name (AlreadyExists, the name DokanResult gives ObjectNameCollision, for opens of existing files).</summary>
        private static string Name(NtStatus status)
        {
            return status == DokanResult.AlreadyExists ? "AlreadyExists" : status.ToString();
        }

        /// <summary>What the driver calls when the drive is mounted.</summary>
        private static void Mount()
        {
            string label, fsname;
            FileSystemFeatures features;
            uint maxlen;
            NtStatus mounted = fs.Mounted(DokanPath.GetDokanDriver() + "\\", Info(true));
            fs.GetVolumeInformation(out label, out features, out fsname, out maxlen, Info(true));
            Console.WriteLine("mount " + DokanPath.GetDokanDriver() + "\\: " + mounted + " label=" + label + " fs=" + fsname);
        }

        private static bool Run(string cmd, string[] a)
        {
            switch (cmd)
            {
                case "as": return As(a[0]);
                case "pid": pid = int.Parse(a[0]); Console.WriteLine("pid " + pid + " (" + KCommonTools.getPidName(pid) + ")"); return true;
                case "end": End(); return true;
                case "ls": return List(DokanPathOf(a[0]));
                case "cat": return Read(DokanPathOf(a[0]));
                case "stat": return Stat(DokanPathOf(a[0]));
                case "write": return Write(DokanPathOf(a[0]), a[1].StartsWith("@") ? File.ReadAllBytes(a[1].Substring(1)) : Encoding.UTF8.GetBytes(a[1]));
                case "mkdir": return MakeDirectory(DokanPathOf(a[0]));
                case "rm": return Delete(DokanPathOf(a[0]));
                case "mv": return Move(DokanPathOf(a[0]), DokanPathOf(a[1]));
                case "attrib": return SetAttributes(DokanPathOf(a[0]), a[1] == "readonly" ? FileAttributes.ReadOnly : FileAttributes.Normal);
                case "wait": Thread.Sleep(int.Parse(a[0]) * 1000); Console.WriteLine("waited " + a[0] + " s"); return true;
                case "answer": Answer(a[0]); return true;
                case "cache": Util.OpenCache(); Console.WriteLine("cache window"); return true;
            }
            return false;
        }

        /// <summary>Starts a process with that name (a copy of /bin/sleep) and makes it the caller.</summary>
        private static bool As(string name)
        {
            End();
            string dir = Path.Combine(Path.GetTempPath(), "dokanhost-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, name);
            File.Copy("/bin/sleep", exe, true);
            played = Process.Start(new ProcessStartInfo(exe, "3600") { UseShellExecute = false });
            pid = played.Id;
            // Until the new process has started the copy, it may still show another name.
            for (int i = 0; i < 50 && KCommonTools.getPidName(pid) != name; i++)
            {
                Thread.Sleep(100);
            }
            Console.WriteLine("as " + name + ": pid " + pid + " (" + KCommonTools.getPidName(pid) + ")");
            return true;
        }

        private static void End()
        {
            if (played == null)
            {
                return;
            }
            try
            {
                played.Kill();
                played.WaitForExit();
                Console.WriteLine("end pid " + played.Id);
            }
            catch (Exception e)
            {
                Console.WriteLine("end: " + e.Message);
            }
            played = null;
        }

        /// <summary>
        /// bratevio.exe's main window (KGlobal.mainWindow), on which the commands show their
        /// windows: the Form with the page's browser, without the page objects and without the
        /// start after login that MainWindow's constructor runs (this program does the drive's
        /// part of that start itself).
        /// </summary>
        private static void StartMainWindow()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread t = new Thread(() =>
            {
                MainWindow window = (MainWindow)FormatterServices.GetUninitializedObject(typeof(MainWindow));
                typeof(Form).GetConstructor(Type.EmptyTypes).Invoke(window, null);
                // The page's browser (the stand-in), so that the scripts the jobs run in the main page go somewhere.
                FieldInfo browser = typeof(MainWindow).GetField("chromeBrowser", BindingFlags.NonPublic | BindingFlags.Instance);
                browser.SetValue(window, Activator.CreateInstance(browser.FieldType, KCommonTools.getExeParentPath() + "/page/main.html"));
                window.Text = commons.KLanguage.getValue("k.drivername");
                window.Shown += (s, e) => { KGlobal.mainWindow = window; ready.Set(); };
                Application.Run(window);
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
        }

        /// <summary>Plays the user in each window that opens from now on (see the usage).</summary>
        private static void Answer(string folder)
        {
            HashSet<Form> answered = new HashSet<Form>();
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(300);
                    List<Form> forms;
                    try
                    {
                        forms = Application.OpenForms.Cast<Form>().Where(f => f != KGlobal.mainWindow && f.Visible && !f.IsDisposed).ToList();
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }
                    foreach (Form form in forms)
                    {
                        if (answered.Add(form))
                        {
                            try
                            {
                                form.BeginInvoke((MethodInvoker)(() => AnswerWindow(form, folder)));
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("[user] " + e.Message);
                            }
                        }
                    }
                }
            }) { IsBackground = true }.Start();
            Console.WriteLine("answer: " + folder);
        }

        private static void AnswerWindow(Form form, string folder)
        {
            string type = form.GetType().Name;
            if (type == "MessageBoxForm")
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                Console.WriteLine("[user] message: " + (text == null ? form.Text : text.GetValue(form)) + " -> " + All<Button>(form)[0].Text);
                All<Button>(form)[0].PerformClick();
            }
            else if (type == "KabalaBrowserDialog")
            {
                TreeNode node = null;
                foreach (TreeView tree in All<TreeView>(form))
                {
                    string[] names = folder.Split('/');
                    node = tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == names[0]);
                    if (node == null) continue;
                    TabPage page = tree.Parent as TabPage;
                    if (page != null) ((TabControl)page.Parent).SelectedTab = page;
                    for (int i = 1; node != null && i < names.Length; i++)
                    {
                        node.Expand();
                        node = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == names[i]);
                    }
                    if (node != null) tree.SelectedNode = node;
                    break;
                }
                Console.WriteLine("[user] picker: " + (node == null ? "not found " : "picked ") + folder);
                All<Button>(form).First(b => b.Text == commons.KLanguage.getValue("k.ok")).PerformClick();
            }
            else if (form.AcceptButton != null)
            {
                Console.WriteLine("[user] question: " + string.Join(" ", All<Label>(form).Select(l => l.Text)) + " -> " + ((Button)form.AcceptButton).Text);
                ((Button)form.AcceptButton).PerformClick();
            }
            else
            {
                Console.WriteLine("[user] window: " + type + " " + form.Text);
            }
        }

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

        private static void Close(string path, MockDokanFileInfo info)
        {
            fs.Cleanup(path, info);
            fs.CloseFile(path, info);
        }

        /// <summary>CreateFile(Open, folder), FindFilesWithPattern("*"), Cleanup, CloseFile.</summary>
        private static bool List(string path)
        {
            MockDokanFileInfo info = Info(true);
            NtStatus st = fs.CreateFile(path, FileAccess.ReadData | FileAccess.Synchronize, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            IList<FileInformation> files = new List<FileInformation>();
            if (Ok(st))
            {
                st = fs.FindFilesWithPattern(path, "*", out files, info);
            }
            Close(path, info);
            Console.WriteLine("ls " + path + ": " + Name(st) + " " + files.Count + " entries");
            foreach (FileInformation f in files)
            {
                bool dir = (f.Attributes & FileAttributes.Directory) != 0;
                Console.WriteLine("  " + (dir ? "d" : "f") + " " + (dir ? "-" : f.Length.ToString()).PadLeft(10) + " " + f.FileName);
            }
            return Ok(st);
        }

        /// <summary>CreateFile(Open, GenericRead), GetFileInformation, ReadFile in chunks, Cleanup, CloseFile.</summary>
        private static bool Read(string path)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.GenericRead | FileAccess.Synchronize, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            MemoryStream data = new MemoryStream();
            if (Ok(st))
            {
                FileInformation fi;
                st = fs.GetFileInformation(path, out fi, info);
                byte[] buffer = new byte[64 * 1024];
                while (Ok(st) && data.Length < fi.Length)
                {
                    int n;
                    st = fs.ReadFile(path, buffer, out n, data.Length, info);
                    if (n <= 0)
                    {
                        break;
                    }
                    data.Write(buffer, 0, n);
                }
            }
            Close(path, info);
            Console.WriteLine("cat " + path + ": " + Name(st) + " " + data.Length + " bytes md5=" + Md5(data.ToArray()));
            if (Ok(st))
            {
                Console.WriteLine(Encoding.UTF8.GetString(data.ToArray()));
            }
            return Ok(st);
        }

        /// <summary>CreateFile(Open, ReadAttributes), GetFileInformation, Cleanup, CloseFile; then the server's node of the path.</summary>
        private static bool Stat(string path)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.ReadAttributes | FileAccess.Synchronize, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            FileInformation fi = new FileInformation();
            if (Ok(st))
            {
                st = fs.GetFileInformation(path, out fi, info);
            }
            Close(path, info);
            Console.WriteLine("stat " + path + ": " + Name(st) + " " + fi.Attributes + " " + fi.Length + " bytes");
            if (offline)
            {
                return Ok(st);
            }
            string spacepath = DokanPath.ParseSpaceFromDokan(path);
            Spacenode node = DokanFile.GetSpaceNode(spacepath, true);
            Console.WriteLine("  server " + spacepath + ": " + (node == null ? "none"
                : (node.isfile ? node.datasize + " bytes md5=" + node.datahash + " version=" + node.version + " versions=" + node.versions.Count : "folder")
                  + (node.lockuser != null && node.lockuser.Length > 0 ? " locked by " + node.lockuser : "")));
            return Ok(st);
        }

        /// <summary>CreateFile(Create, GenericRead|GenericWrite), SetEndOfFile(0), WriteFile(0), FlushFileBuffers, Cleanup, CloseFile.</summary>
        private static bool Write(string path, byte[] bytes)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.GenericRead | FileAccess.GenericWrite | FileAccess.Synchronize, FileShare.None, FileMode.Create, FileOptions.None, FileAttributes.Normal, info);
            NtStatus opened = st;
            int written = 0;
            if (Ok(st))
            {
                st = fs.SetEndOfFile(path, 0, info);
                if (Ok(st))
                {
                    st = fs.WriteFile(path, bytes, out written, 0, info);
                }
                fs.FlushFileBuffers(path, info);
            }
            Close(path, info);
            Console.WriteLine("write " + path + ": " + Name(opened) + (Ok(opened) ? ", " + Name(st) + " " + written + " bytes" : ""));
            return Ok(st);
        }

        /// <summary>CreateFile(CreateNew, folder), Cleanup, CloseFile.</summary>
        private static bool MakeDirectory(string path)
        {
            MockDokanFileInfo info = Info(true);
            NtStatus st = fs.CreateFile(path, FileAccess.GenericRead | FileAccess.Synchronize, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info);
            Close(path, info);
            Console.WriteLine("mkdir " + path + ": " + Name(st));
            return Ok(st);
        }

        /// <summary>CreateFile(Open, Delete), DeleteFile or DeleteDirectory, Cleanup (the delete), CloseFile.</summary>
        private static bool Delete(string path)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            if (Ok(st))
            {
                st = info.IsDirectory ? fs.DeleteDirectory(path, info) : fs.DeleteFile(path, info);
            }
            Close(path, info);
            Console.WriteLine("rm " + path + ": " + Name(st));
            return Ok(st);
        }

        /// <summary>CreateFile(Open, Delete), MoveFile, Cleanup, CloseFile.</summary>
        private static bool Move(string path, string newpath)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.Delete | FileAccess.ReadAttributes | FileAccess.Synchronize, FileShare.ReadWrite | FileShare.Delete, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            if (Ok(st))
            {
                st = fs.MoveFile(path, newpath, false, info);
            }
            Close(path, info);
            Console.WriteLine("mv " + path + " " + newpath + ": " + Name(st));
            return Ok(st);
        }

        /// <summary>CreateFile(Open, WriteAttributes), SetFileAttributes, Cleanup, CloseFile.</summary>
        private static bool SetAttributes(string path, FileAttributes attributes)
        {
            MockDokanFileInfo info = Info(false);
            NtStatus st = fs.CreateFile(path, FileAccess.WriteAttributes | FileAccess.Synchronize, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info);
            if (Ok(st))
            {
                st = fs.SetFileAttributes(path, attributes, info);
            }
            Close(path, info);
            Console.WriteLine("attrib " + path + " " + attributes + ": " + Name(st));
            return Ok(st);
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }
    }
}
