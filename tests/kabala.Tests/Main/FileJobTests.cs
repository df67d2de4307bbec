/*
 * Drives the sync folders' job loop end to end against the test server. Each test writes a local
 * or cloud file, queues a FileSyncDocument through FileJob.addJob, then polls the exec log, error
 * log or task queue until the background loop has acted. The constructor gives every test instance
 * its own cloud and local folder and registers the pair as a sync driver. The loop itself is
 * started once per process through a static flag. WaitFor is the only wait used and fails a test
 * after 60 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using bratevio;
using bratevio.filesync;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using Xunit;

namespace kabala.Tests.Main
{
    /// <summary>The job loop of the sync folders (FileJob) against the replacement server: jobs queued as the compare and the watcher queue them, run by the loop.</summary>
    [Collection("sdk")]
    public class FileJobTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Static because xUnit builds a new instance for every test, so an instance field would
        /// call FileJob.Startup again in each constructor.
        /// </summary>
        private static bool started;
        private readonly ServerFixture fx;
        private readonly string cloud;
        private readonly string local;

        public FileJobTests(ServerFixture fx)
        {
            this.fx = fx;
            // Comes first because the cloud folder below is made under "@" plus the current
            // session's user id.
            fx.Use(fx.Admin);
            // Runs for every test before the loop starts, so the tables that the log and queue
            // counts read are in place.
            FileSyncDatabase.CreateTableOfNotExist();
            if (!started)
            {
                started = true;
                FileJob.Startup();
            }
            // A sync folder of its own, as MainWindow starts the saved ones.
            cloud = KabalaSpace.mkdir("@" + KabalaSession.getAccesskeyUserId() + "/" + Guid.NewGuid().ToString("N"), null).path;
            // Normalised with parsePath because the tests build the paths they pass to addJob and
            // to the log counts from this value with "/". Both sides then use the same form.
            local = KFileTools.parsePath(Path.Combine(fx.Local, Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(local);
            // Registers the pair as an upload-and-download folder with nothing ignored. Nothing
            // here removes it, so the drivers of earlier tests stay in the shared list.
            FileSync.fileSyncDrivers.Add(new FileSyncObject { id = KStringTools.randomId(), local = local, space = cloud, status = true, ignoreType = "", syncType = FileSyncType.UploadAndDownload });
        }

        /// <summary>
        /// Polls every 200 ms until the condition holds, and fails the test once 60 seconds have
        /// passed, for example after about 300 polls of a job that never ends.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed.TotalSeconds < 60, "the job loop did not finish the job");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The name may hold a subfolder, as in "q/f.txt", but that folder must already exist
        /// because only the file is written.
        /// </summary>
        private string Local(string name, string text)
        {
            string path = local + "/" + name;
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void UploadJobSendsTheFileAndLogsIt()
        {
            string file = Local("a.txt", "upload me");

            FileJob.addJob(new FileSyncDocument(file, cloud + "/a.txt", ConsumerType.UploadFile));

            // One log entry for the file marks the upload as run. The hash check then proves the
            // server holds the same bytes, compared ignoring case because the two MD5 hex strings
            // may differ in case.
            WaitFor(() => FileExecLogs.Count(file) == 1);
            Assert.Equal(KFileTools.getMD5(file), KabalaSpace.getnode(cloud + "/a.txt", true).datahash, StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void DownloadJobFetchesTheCloudFileAndKeepsItsHash()
        {
            // The cloud file is put in place by a direct upload, so the job has something to fetch
            // while nothing exists locally yet.
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("b.txt", Encoding.UTF8.GetBytes("from the cloud")), null, cloud + "/b.txt", null)));
            string file = local + "/b.txt";

            FileJob.addJob(new FileSyncDocument(file, cloud + "/b.txt", ConsumerType.DownloadFile));

            // The job's end logs it, then keeps its hash.
            WaitFor(() => FileExecLogs.Count(file) == 1 && FileExecLogs.GetLastSwapDatahash(file).Length > 0);
            Assert.Equal("from the cloud", File.ReadAllText(file));
            Assert.Equal(KFileTools.getMD5(file), FileExecLogs.GetLastSwapDatahash(file), StringComparer.OrdinalIgnoreCase);
        }

        [Fact]
        public void FailedJobGoesToTheErrorLogAndRetryQueuesItAgain()
        {
            // A cloud file where the upload needs a folder: the server refuses it.
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("q", Encoding.UTF8.GetBytes("a file")), null, cloud + "/q", null)));
            // Locally "q" is a folder while in the cloud "q" is a file, so the upload of q/f.txt
            // has no folder to go into.
            Directory.CreateDirectory(local + "/q");
            string file = Local("q/f.txt", "cannot go");
            // Counted before queueing because other tests share the error log and may already have
            // rows in it.
            int errors = FileErrorTask.Count();

            FileJob.addJob(new FileSyncDocument(file, cloud + "/q/f.txt", ConsumerType.UploadFile));

            WaitFor(() => FileErrorTask.Count() == errors + 1);
            // The first row of a one-row page is taken as the failed job, and its pk_id names the
            // entry to retry.
            string id = KJsonTools.getValue(FileErrorTask.getErrorLogs(0, 1)[0], "pk_id");
            // The retry removes the row and queues the job again, so the count drops back to its
            // start. The repeated upload meets the same clash and adds one row again.
            FileErrorTask.tryErrorLog(id);
            Assert.Equal(errors, FileErrorTask.Count());
            WaitFor(() => FileErrorTask.Count() == errors + 1);
        }

        [Fact]
        public void TaskReadBackFromTheQueueKeepsItsParameters()
        {
            var doc = new FileSyncDocument(local + "/p.txt", cloud + "/p.txt", ConsumerType.UploadFile);
            // Set after construction, so the check shows addParam lands in the serialized text and
            // not only in memory.
            doc.addParam("from", "watcher");

            // tx_param as the queue stores it and getSyncTask reads it back.
            Assert.Equal("watcher", new FileSyncDocument(KJsonTools.Json2Map(doc.ToString()), "0").getParam("from"));
        }

        [Fact]
        public void SameOnBothSidesIsNotQueued()
        {
            string file = Local("c.txt", "same");
            int tasks = FileSyncTask.Count();

            // A Continue job needs no WaitFor: the asserts right after read the queue and the log
            // at once.
            FileJob.addJob(new FileSyncDocument(file, cloud + "/c.txt", ConsumerType.Continue));

            Assert.Equal(tasks, FileSyncTask.Count());
            // Its hash counts as exchanged: a local delete is not undone by a download later.
            Assert.Equal(KFileTools.getMD5(file), FileExecLogs.GetLastSwapDatahash(file), StringComparer.OrdinalIgnoreCase);
        }
    }
}
