/*
 * Tests the drive's write log and its editor guards by starting copies of /bin/sleep under editor
 * process names, writing files into the drive cache and recording each write against the process
 * id, then running the log by hand. Tick runs one pass of the private loop, and Idle backdates the
 * process's wlog file so the idle thresholds are crossed without waiting. Queued and Lock read the
 * outcome: whether an upload task exists for a cache path, and the server lock status of a space
 * path. Dispose kills leftover processes and removes the sync tasks whose local path contains this
 * class's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using bratevio;
using bratevio.dokan;
using bratevio.filesync;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.Tests.Commons;
using kabala.Tests.Sdk;
using Xunit;

namespace kabala.Tests.Drive
{
    /// <summary>
    /// The drive's write log (DokanWritelog) and the editors' guards (DokanWritelogDefendOf*) against
    /// the replacement server: what the 5-second loop replays, and what the guards lock, for
    /// processes started here under an editor's name (copies of /bin/sleep).
    /// </summary>
    [Collection("sdk")]
    public class WritelogTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture fx;
        private readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Static, so every test instance uses the same cloud folder name; the constructor runs
        /// mkdir for it again on each test, and Dispose finds this class's sync tasks by this name.
        /// </summary>
        private static readonly string folder = Guid.NewGuid().ToString("N");

        public WritelogTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            // Queued and Dispose read the sync task table, so it has to exist before any test
            // runs.
            FileSyncDatabase.CreateTableOfNotExist();
            KabalaSpace.mkdir("@team/" + folder, null);
        }

        public void Dispose()
        {
            // Only processes still running are killed; tests that called End have already stopped
            // theirs.
            foreach (Process p in started.Where(p => !p.HasExited))
            {
                p.Kill();
            }
            // The uploads queued here are not for the job loop of the other tests.
            FileSyncTask.RemoveSyncTask(FileSyncTask.getSyncTask().Where(d => d.local.Contains(folder)).Select(d => d.id).ToList());
        }

        /// <summary>A running process named name.</summary>
        private Process Start(string name)
        {
            // Each process gets its own new folder, so two processes with the same name never
            // share one copied file.
            string exe = Path.Combine(TestHome.Dir("procs-" + Guid.NewGuid().ToString("N")), name);
            File.Copy("/bin/sleep", exe);
            // The argument keeps the copy alive for 600 seconds, long enough for any test; with
            // UseShellExecute false the copied file itself is started.
            Process p = Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
            started.Add(p);
            // Waits up to 50 × 100 ms = 5 seconds until the system reports the new pid under the
            // copied name, since the log and the guards judge a process by its name; after that it
            // returns anyway.
            for (int i = 0; i < 50 && KCommonTools.getPidName(p.Id) != name; i++)
            {
                Thread.Sleep(100);
            }
            return p;
        }

        private static void End(Process p)
        {
            p.Kill();
            // Waiting for the exit makes the next pass see the process as ended, not just
            // signalled.
            p.WaitForExit();
        }

        /// <summary>A drive path in this class's cloud folder of "Team files" (which user2 shares).</summary>
        private string DokanPathOf(string name)
        {
            // Joins the space name returned for "tenantdoc", the class folder and the file name
            // with backslashes, e.g. \<space>\<folder>\a.txt.
            return "\\" + KabalaSession.parseSpaceOfSpaceType("tenantdoc").spacename + "\\" + folder + "\\" + name;
        }

        /// <summary>The process writes the file in the drive's cache, as the drive's stream does.</summary>
        private string Write(Process p, string name, string text)
        {
            string local = DokanPath.ParseLocalFromDokan(DokanPathOf(name));
            // The cache may not hold this folder yet, so its parents are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, text);
            // The entry goes under the process id, and that is the folder LogDir looks at.
            DokanWritelog.AppendWriteLog(p.Id, DokanWritelog.WriteType.WriteFile, DokanPathOf(name), null);
            return local;
        }

        /// <summary>A file on the server and its copy in the drive's cache.</summary>
        private string Cloud(string name)
        {
            string spacepath = "@team/" + folder + "/" + name;
            // The server copy is uploaded first so the document exists and can be locked; the
            // cache gets the same "v1" so both sides match.
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile(name, Encoding.UTF8.GetBytes("v1")), null, spacepath, null)));
            string local = DokanPath.ParseLocalFromDokan(DokanPathOf(name));
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, "v1");
            return spacepath;
        }

        private static string LogDir(Process p)
        {
            // One folder per pid under the account's work home; the tests check that folder to see
            // whether a pass replayed and removed the log.
            return commons.KUserProfile.GetAccountWorkHome() + "/writelogs/" + p.Id;
        }

        /// <summary>The process's log was last written seconds ago.</summary>
        private static void Idle(Process p, int seconds)
        {
            // Backdating wlog lets a test cross the thresholds without sleeping: 10 seconds passes
            // the 5-second wait, 40 seconds passes the 30 seconds a resident process gets.
            File.SetLastWriteTime(LogDir(p) + "/wlog", DateTime.Now.AddSeconds(-seconds));
        }

        /// <summary>One pass of the write log's 5-second loop over the process logs.</summary>
        private static void Tick()
        {
            // The private loop body is invoked with two null arguments, so one pass runs
            // synchronously on the test thread.
            typeof(DokanWritelog).GetMethod("RegistWriteProcessDestoryListenerByCrash", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
        }

        private static bool Queued(string local)
        {
            // Only upload tasks count, and both paths go through parsePath so different forms of
            // the same path still match.
            return FileSyncTask.getSyncTask().Any(d => d.type == ConsumerType.UploadFile && KFileTools.parsePath(d.local) == KFileTools.parsePath(local));
        }

        private static DokanFile.LockStatus Lock(string spacepath)
        {
            Spacenode node;
            // The node that GetLockStatus puts out is not used; only the status is checked.
            return DokanFile.GetLockStatus(spacepath, true, out node);
        }

        [Fact]
        public void EndedProcessIsReplayedAndItsFileQueuedForUpload()
        {
            Process p = Start("notepad");
            string local = Write(p, "a.txt", "edited");
            End(p);
            // Ten seconds since the last write puts the log past the 5-second wait, so this pass
            // replays the ended process's log.
            Idle(p, 10);

            Tick();

            // Replay removes the process's log folder and queues the written file.
            Assert.False(Directory.Exists(LogDir(p)));
            Assert.True(Queued(local));
        }

        [Fact]
        public void LogWrittenWithinFiveSecondsWaits()
        {
            Process p = Start("notepad");
            string local = Write(p, "b.txt", "edited");
            End(p);

            // The log was just written, so even an ended process is held: the folder stays and
            // nothing is queued.
            Tick();

            Assert.True(Directory.Exists(LogDir(p)));
            Assert.False(Queued(local));
        }

        [Fact]
        public void RunningEditorsLogWaitsForItsEnd()
        {
            Process p = Start("notepad");
            Write(p, "c.txt", "edited");
            // Idle well past every threshold, yet the process is still running under an editor
            // name, so its log is kept.
            Idle(p, 60);

            Tick();

            Assert.True(Directory.Exists(LogDir(p)));
        }

        [Fact]
        public void ResidentProcessIsReplayedAfterThirtySecondsIdle()
        {
            Process p = Start("explorer");
            string local = Write(p, "d.txt", "copied in");
            // An explorer process keeps running, so its log is replayed only by idleness: 10
            // seconds is too little, 40 seconds is past 30.
            Idle(p, 10);
            Tick();
            Assert.True(Directory.Exists(LogDir(p)));

            Idle(p, 40);
            Tick();

            Assert.False(Directory.Exists(LogDir(p)));
            Assert.True(Queued(local));
        }

        [Fact]
        public void EditorsTempFileIsNotUploaded()
        {
            Process p = Start("winword");
            string temp = Write(p, "~WRL0001.tmp", "temp");
            string doc = Write(p, "report.docx", "doc");
            End(p);
            Idle(p, 10);

            Tick();

            // The ~WRL temp file is dropped on replay, both as an upload and from the cache, while
            // the document from the same process is queued.
            Assert.False(Queued(temp));
            Assert.False(File.Exists(temp));
            Assert.True(Queued(doc));
        }

        [Fact]
        public void WordLockFileTakesTheServerLockOfItsDocument()
        {
            string spacepath = Cloud("plan.docx");
            Process p = Start("winword");

            // Writing the ~$ file beside the document makes the guard take the server lock of
            // plan.docx for this user and leave the cache copy writable.
            Write(p, "~$plan.docx", "owner");

            Assert.Equal(DokanFile.LockStatus.Self, Lock(spacepath));
            Assert.False(KFileTools.isReadonly(DokanPath.ParseLocalFromSpace(spacepath)));
        }

        [Fact]
        public void DocumentLockedByAnotherUserIsMadeReadOnly()
        {
            string spacepath = Cloud("budget.xlsx");
            // user2 takes the lock first, then the admin becomes the current user again before the
            // editor starts.
            fx.Use(fx.Login("user2", "user123"));
            KabalaSpace.lockfile(spacepath);
            fx.Use(fx.Admin);
            Process p = Start("excel");

            Write(p, "~$budget.xlsx", "owner");

            Assert.Equal(DokanFile.LockStatus.Othrer, Lock(spacepath));
            // The cache copy of a document that another user has locked is made read-only.
            Assert.True(KFileTools.isReadonly(DokanPath.ParseLocalFromSpace(spacepath)));
        }

        [Fact]
        public void ReleasedOfficeDocumentWaitsForItsEditorsLock()
        {
            string spacepath = Cloud("notes.docx");
            Process p = Start("winword");
            Write(p, "~$notes.docx", "owner");

            // One pass of the office guard over its logs.
            DokanWritelogDefendOfOffice.RedoByOnDefendlogs();

            // The editor's write log holds the document's lock: the upload is recorded, not queued yet.
            string local = DokanPath.ParseLocalFromSpace(spacepath);
            Assert.False(Queued(local));
            // The locked_files entry for the cache path lists the editor's pid, which ties the
            // document to that process.
            Assert.Contains(p.Id.ToString(), KLeveldb.get("locked_files", local));
        }

        [Fact]
        public void OpenDrawingIsLockedAndUnlockedWhenReleased()
        {
            string spacepath = Cloud("site.dwg");
            Process p = Start("acad");
            string dwl = DokanPath.ParseLocalFromDokan(DokanPathOf("site.dwl"));
            // FileShare.None keeps the .dwl file held open, and while it is held the guard's pass
            // locks the drawing; leaving the using block closes it.
            using (FileStream open = new FileStream(dwl, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                DokanWritelog.AppendWriteLog(p.Id, DokanWritelog.WriteType.WriteFile, DokanPathOf("site.dwl"), null);
                DokanWritelogDefendOfDwg.RedoByOnDefendlogs();
                Assert.Equal(DokanFile.LockStatus.Self, Lock(spacepath));
            }

            // A second pass after the stream is closed releases the drawing's lock.
            DokanWritelogDefendOfDwg.RedoByOnDefendlogs();

            Assert.Equal(DokanFile.LockStatus.None, Lock(spacepath));
        }

        [Fact]
        public void BrokenPdfSaveOfAListedProcessIsRefused()
        {
            // The list is shared state, so it is saved here and put back in finally for the other
            // tests.
            string[] listed = KParam.Driver_PdfStrictWrite;
            KParam.Driver_PdfStrictWrite = new[] { "wps" };
            try
            {
                // A lone object, not a whole PDF file.
                byte[] broken = Encoding.ASCII.GetBytes("1 0 obj << >> endobj");

                Assert.False(DokanpluginSaveDetection.WriteDetection("wps", "/cache/out.pdf", broken, 0, broken.Length));
                // Only listed process names are refused: the same bytes pass for notepad.
                Assert.True(DokanpluginSaveDetection.WriteDetection("notepad", "/cache/out.pdf", broken, 0, broken.Length));
            }
            finally
            {
                KParam.Driver_PdfStrictWrite = listed;
            }
        }
    }
}
