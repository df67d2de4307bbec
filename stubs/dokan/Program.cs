// Stands in for the Dokan driver (stubs/dokan, BUILD.md). On these machines the driver is missing, so
// this program plays it: in a program folder where bratevio.exe has signed in, it signs in from the
// saved user.xml as `bratevio.exe restart` does, builds the drive's file system as
// DokanCtrl.DokanInit does (OnlineFsctrl, RemoteFileSystem, DokanFileSystem, with the write log and
// the job loop that upload), and makes the calls the driver makes for each command of its command
// line, for a calling process it plays. It prints each call's answer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using bratevio;
using bratevio.dokan;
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
@"usage: mono dokanhost.exe command... (run in a program folder where bratevio.exe has signed in)
  as NAME          the calls come from a new process named NAME (a copy of /bin/sleep), e.g. explorer, notepad
  pid N            the calls come from process N (at start: this program's own process)
  end              ends the process started by as (the write log then replays what it wrote)
  ls PATH          list a folder                 cat PATH          read a file (prints its bytes)
  stat PATH        a file's information and the server's node
  write PATH TEXT  write a file (TEXT, or @localfile for its bytes)
  mkdir PATH       make a folder                 rm PATH           delete a file or folder
  mv PATH NEWPATH  rename or move                wait SECONDS      let the write log and the uploads run
  attrib PATH readonly|normal   set the file's attributes (Explorer's read-only box)
PATH is a drive path: \space\dir\file or /space/dir/file (a space is a folder of the root).";

        private static DokanFileSystem fs;
        private static int pid;
        private static Process played;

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

            int rc = 0;
            try
            {
                Mount();
                for (int i = 0; i < args.Length; i++)
                {
                    string cmd = args[i];
                    string[] a = Take(args, ref i, Arity(cmd));
                    if (a == null)
                    {
                        Console.WriteLine(Usage);
                        rc = 1;
                        break;
                    }
                    if (!Run(cmd, a))
                    {
                        rc = 3;
                    }
                }
            }
            finally
            {
                End();
            }
            Environment.Exit(rc);
            return rc;
        }

        private static int Arity(string cmd)
        {
            switch (cmd)
            {
                case "end": return 0;
                case "write": case "mv": case "attrib": return 2;
                case "as": case "pid": case "ls": case "cat": case "stat": case "mkdir": case "rm": case "wait": return 1;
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
