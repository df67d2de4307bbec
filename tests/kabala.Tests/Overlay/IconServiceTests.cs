/*
 * Checks what IconService reports for a path: files inside a registered sync folder are marked
 * uploaded, waitupload or conflict according to the state the sync engine records, and a file
 * outside any sync folder gets no mark. A file on the mounted drive counts as locked only after a
 * lock is taken on its space path. Each test creates randomly named folders under the fixture's
 * local folder. It sets state through the engine's own entry points (the job callback,
 * FileSyncStatus, DokanFile.LockFile) before querying IconService.
 */
using System;
using System.IO;
using System.Text;
using bratevio;
using bratevio.dokan;
using bratevio.filesync;
using com.zalsalio.kabala.commons;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using Xunit;

namespace kabala.Tests.Overlay
{
    /// <summary>What bratevio.exe answers the overlay handlers (IconService): the sync folders' status as the sync engine keeps it, the drive's lock state.</summary>
    [Collection("sdk")]
    public class IconServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        private readonly IconService icons = new IconService();

        public IconServiceTests(ServerFixture fx)
        {
            this.fx = fx;
            // xUnit builds a new instance for each test, and other classes in the same collection
            // install other sessions or destroy them, so admin's session is installed again here.
            fx.Use(fx.Admin);
        }

        private string Dir()
        {
            // The folder name is a GUID in N format, 32 hex digits without dashes, so each call
            // gets a folder of its own.
            string dir = KFileTools.parsePath(Path.Combine(fx.Local, Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string File(string dir, string name)
        {
            // Joins with a forward slash and writes the name as the content, so every file is
            // non-empty.
            string path = dir + "/" + name;
            System.IO.File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void SyncFolderFilesAreMarkedByTheirStatusAndOthersNever()
        {
            string local = Dir();
            // Registers the folder as an enabled two-way sync folder bound to @u1/docs; the files
            // below are created inside it.
            FileSync.fileSyncDrivers.Add(new FileSyncObject { id = KStringTools.randomId(), local = local, space = "@u1/docs", status = true, ignoreType = "", syncType = FileSyncType.UploadAndDownload });
            // done.txt gets neither a queued job nor a status entry, and it is still expected to
            // read as uploaded.
            string done = File(local, "done.txt");
            string waiting = File(local, "waiting.txt");
            string conflicted = File(local, "conflict.txt");
            // A second random folder that no sync entry covers.
            string outside = File(Dir(), "outside.txt");
            // As the engine queues an upload, and as FileSyncStatus keeps a conflict.
            new FileSyncFileJobCallback().OnNewJobBefore(new FileSyncDocument(waiting, "@u1/docs/waiting.txt", ConsumerType.UploadFile));
            FileSyncStatus.AddOrUpdate(conflicted, FileStatus.conflict);

            // The path is passed with backslashes although the folder was registered with forward
            // slashes, so both separators must match.
            Assert.True(icons.uploaded(done.Replace('/', '\\')));
            Assert.True(icons.waitupload(waiting));
            Assert.True(icons.conflict(conflicted));
            // The marks exclude each other: a waiting or conflicted file is not uploaded, and done
            // carries neither of the other marks.
            Assert.False(icons.uploaded(waiting) || icons.uploaded(conflicted) || icons.waitupload(done) || icons.conflict(done));
            // A folder shows the status of the files under it.
            Assert.True(icons.waitupload(local));
            // The outside file gets no mark, and isLocked stays false for a file in a sync folder.
            Assert.False(icons.uploaded(outside) || icons.waitupload(outside) || icons.conflict(outside) || icons.isLocked(done));
        }

        [Fact]
        public void DriveFileIsLockedWhileTheServerHoldsItsLock()
        {
            // A random name keeps this file apart from the other tests' files on the shared
            // server.
            string name = Guid.NewGuid().ToString("N") + ".txt";
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile(name, Encoding.UTF8.GetBytes("locked")), null, "@u1/" + name, null)));
            // The same file as the mounted drive shows it: the drive root from DokanPath, then the
            // My files folder holding the space root.
            string onDrive = DokanPath.GetDokanDriver() + "\\My files\\" + name;
            // Unlocked right after the upload, so the later true can only come from the lock call.
            Assert.False(icons.isLocked(onDrive));

            // The lock is taken by space path, and its state is read back through the drive path.
            DokanFile.LockFile("@u1/" + name, false);

            Assert.True(icons.isLocked(onDrive));
            // A locked drive file is not marked as uploaded.
            Assert.False(icons.uploaded(onDrive));
        }
    }
}
