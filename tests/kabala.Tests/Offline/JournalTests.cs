/*
 * Tests the offline journal. Each RecordLogger call can add one JSON line to offline.log, and
 * Journal releases the logger, then reads the lines back as maps. The constructor points the data
 * folders at the test home, releases any open logger and deletes the log, so each test starts with
 * an empty journal. As starts one named sleep process and returns its pid as the caller, because
 * the journal's rules depend on the caller's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using bratevio.dokan;
using bratevio.dokan.offline;
using com.zalsalio.kabala.commons;
using kabala.Tests.Commons;
using Xunit;

namespace kabala.Tests.Offline
{
    /// <summary>
    /// The offline drive's journal (OfflineFsctrl.RecordLogger, the line the store's changes end in):
    /// what it keeps in offline.log and the ids it gives.
    /// </summary>
    public class JournalTests : IDisposable
    {
        /// <summary>
        /// A random folder under My files, so paths never repeat between tests.
        /// </summary>
        private readonly string dir = "\\My files\\" + Guid.NewGuid().ToString("N");
        private Process played;

        public JournalTests()
        {
            commons.KUserProfile.SetRunDataHome(TestHome.Dir("datas"));
            TestHome.SetEnv();
            // The logger is released first, so the delete acts on a closed log.
            OfflineFsctrl.ReleaseLogger();
            File.Delete(OfflineFsctrl.GetOfflineLog());
        }

        public void Dispose()
        {
            // Only tests that call As start a process; the first test passes this test process's
            // own pid.
            if (played != null)
            {
                played.Kill();
                played.WaitForExit();
            }
        }

        /// <summary>A process of that name (a copy of /bin/sleep): the journal's rules key off the caller's name.</summary>
        private int As(string name)
        {
            string exe = Path.Combine(TestHome.Dir("proc-" + Guid.NewGuid().ToString("N")), name);
            File.Copy("/bin/sleep", exe);
            played = Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
            // Waits up to 50 × 100 ms = 5 seconds for the pid to report the copied name.
            for (int i = 0; i < 50 && KCommonTools.getPidName(played.Id) != name; i++)
            {
                Thread.Sleep(100);
            }
            return played.Id;
        }

        private static List<Dictionary<string, object>> Journal()
        {
            // Releasing the logger before the read lets the file be read whole.
            OfflineFsctrl.ReleaseLogger();
            return File.ReadAllLines(OfflineFsctrl.GetOfflineLog()).Select(l => KJsonTools.Json2Map(l)).ToList();
        }

        [Fact]
        public void RepeatedWriteIsJournaledOnce()
        {
            int pid = Process.GetCurrentProcess().Id;

            OfflineFsctrl.RecordLogger(pid, "WriteFile", dir + "\\a.txt", null, true, -1);
            OfflineFsctrl.RecordLogger(pid, "WriteFile", dir + "\\a.txt", null, true, -1);

            Assert.Single(Journal());
        }

        [Fact]
        public void EditorTempFileIsNotJournaled()
        {
            int pid = As("winword");

            OfflineFsctrl.RecordLogger(pid, "WriteFile", dir + "\\~WRL0001.tmp", null, true, -1);
            OfflineFsctrl.RecordLogger(pid, "WriteFile", dir + "\\report.docx", null, true, -1);

            // Only the document's path is kept; the temp name leaves no line.
            Assert.Equal(new[] { dir + "\\report.docx" }, Journal().Select(r => r["path"].ToString()));
        }

        [Fact]
        public void FileKeepsItsIdThroughRenameAndMove()
        {
            int pid = As("explorer");

            OfflineFsctrl.RecordLogger(pid, "WriteFile", dir + "\\a.txt", null, true, -1);
            OfflineFsctrl.RecordLogger(pid, "Rename", dir + "\\a.txt", dir + "\\b.txt", true, -1);
            OfflineFsctrl.RecordLogger(pid, "Move", dir + "\\b.txt", dir + "\\sub\\b.txt", true, -1);
            OfflineFsctrl.RecordLogger(pid, "DeleteFile", dir + "\\sub\\b.txt", null, true, -1);

            List<Dictionary<string, object>> rows = Journal();
            Assert.Equal(4, rows.Count);
            // Four rows share one id: the file keeps the id of its first write through both path
            // changes and the delete.
            Assert.Single(rows.Select(r => r["id"].ToString()).Distinct());
        }
    }
}
