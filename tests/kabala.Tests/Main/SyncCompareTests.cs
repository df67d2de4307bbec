/*
 * Tests FileSyncCompare's decisions between a new local folder and a new cloud folder in the
 * admin's own space, both made for each test. Put uploads a file and returns its node; Local
 * writes a file on disk. The tests then call either the directory compare, for lists split by
 * side, or the file compare, for the action on one path pair, with or without a sync direction.
 * Some tests also set the last-swap hash, register a sync folder or move file times, because the
 * compare reads those besides the content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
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
    /// <summary>The compare rules of the sync folders (FileSyncCompare) against the replacement server.</summary>
    [Collection("sdk")]
    public class SyncCompareTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        private readonly string cloud;
        private readonly string local;

        public SyncCompareTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            // The user's own space "@<userid>" gets a random folder, so each test starts from an
            // empty pair.
            cloud = KabalaSpace.mkdir("@" + KabalaSession.getAccesskeyUserId() + "/" + Guid.NewGuid().ToString("N"), null).path;
            // parsePath gives the form the compare returns, so joins such as local + "/both.txt"
            // equal its results.
            local = KFileTools.parsePath(Path.Combine(fx.Local, Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(local);
        }

        private Spacenode Put(string name, string text)
        {
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile(name, Encoding.UTF8.GetBytes(text)), null, cloud + "/" + name, null)));
            return KabalaSpace.getnode(cloud + "/" + name, true);
        }

        private string Local(string name, string text)
        {
            string path = local + "/" + name;
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void DirectoryCompareSortsFilesAndFoldersBySide()
        {
            Put("both.txt", "same");
            Put("cloud.txt", "cloud only");
            KabalaSpace.mkdir(cloud + "/clouddir", null);
            Local("both.txt", "same");
            Local("local.txt", "local only");
            Directory.CreateDirectory(local + "/localdir");

            // Files on both sides land in BothFiles; the rest are split by side and by kind, local
            // ones as local paths and cloud-only ones as space paths.
            FileSyncCompareStat stat = FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, cloud);

            Assert.Equal(new[] { local + "/both.txt" }, stat.BothFiles);
            Assert.Equal(new[] { local + "/local.txt" }, stat.OnlyLocalFiles);
            Assert.Equal(new[] { local + "/localdir" }, stat.OnlyLocalDirs);
            Assert.Equal(new[] { cloud + "/cloud.txt" }, stat.OnlyServerFiles);
            Assert.Equal(new[] { cloud + "/clouddir" }, stat.OnlyServerDirs);
            stat.Clear();
        }

        [Fact]
        public void LocalFileMissingOrChangedInTheCloudIsUploaded()
        {
            Spacenode node = Put("a.txt", "cloud");
            string file = Local("a.txt", "local edit");

            // A null node means nothing is in the cloud, so the new file is uploaded.
            Assert.Equal(ConsumerType.UploadFile, FileSyncCompare.GetFileCompareConsumer(Local("new.txt", "new"), cloud + "/new.txt", null));
            // The content differs from the cloud node, and a two-way compare uploads the local
            // edit.
            Assert.Equal(ConsumerType.UploadFile, FileSyncCompare.GetFileCompareConsumer(file, cloud + "/a.txt", node));
        }

        [Fact]
        public void MissingLocalFileIsDownloadedUnlessItWasExchangedBefore()
        {
            Spacenode node = Put("a.txt", "cloud");
            string file = local + "/a.txt";

            // With no local file and no exchange record, the cloud file is downloaded.
            Assert.Equal(ConsumerType.DownloadFile, FileSyncCompare.GetFileCompareConsumer(file, cloud + "/a.txt", node));
            // Synced once and deleted here since: the local delete stands.
            FileExecLogs.SetLastSwapDatahash(file, node.datahash);
            Assert.Equal(ConsumerType.Continue, FileSyncCompare.GetFileCompareConsumer(file, cloud + "/a.txt", node));
        }

        [Fact]
        public void OlderCloudVersionHereIsDownloadedTwoWayAndLeftUploadOnly()
        {
            Put("a.txt", "version 1");
            Put("a.txt", "version 2");
            // The node as the compare reads it: a page of the folder's simplified file nodes, with the older versions.
            Spacenode node = KabalaSpace.queryfiles(cloud, "", 0, 100, "", "", true, true).Single(n => n.path == cloud + "/a.txt");
            string file = Local("a.txt", "version 1");

            // The local content matches the older version, so the newer one is downloaded.
            Assert.Equal(ConsumerType.DownloadFile, FileSyncCompare.GetFileCompareConsumer(file, cloud + "/a.txt", node));
            // Upload-only leaves the same case alone.
            Assert.Equal(ConsumerType.Continue, FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyUpload, file, cloud + "/a.txt", node));
            File.WriteAllText(file, "version 2");
            // Same size: the cached md5 stands until the modification time changes.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            Assert.Equal(ConsumerType.Continue, FileSyncCompare.GetFileCompareConsumer(file, cloud + "/a.txt", node));
        }

        [Fact]
        public void FileWhereTheCloudHasAFolderIsMarkedInConflict()
        {
            KabalaSpace.mkdir(cloud + "/y", null);
            string file = Local("y", "a file");
            FileSync.fileSyncDrivers.Add(new FileSyncObject { id = KStringTools.randomId(), local = local, space = cloud, status = true, ignoreType = "", syncType = FileSyncType.UploadAndDownload });

            // Only the side effect matters here: the compare marks the file against the cloud
            // folder, and the returned stat is just cleared.
            FileSyncCompare.GetDiffObjectFromDirectoryCompare(local, cloud).Clear();

            // What the overlay handler asks bratevio.exe: the file, and its folder through it.
            IconService icons = new IconService();
            Assert.True(icons.conflict(file));
            Assert.True(icons.conflict(local));
            // A file in conflict is not reported as uploaded.
            Assert.False(icons.uploaded(file));
        }

        [Fact]
        public void DownloadOnlyTakesTheCloudCopyOfAFileChangedHere()
        {
            Spacenode node = Put("a.txt", "cloud");
            string file = Local("a.txt", "local edit");

            // Download-only replaces the local edit with the cloud copy, and a file that is only
            // here is left alone.
            Assert.Equal(ConsumerType.DownloadFile, FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyDownload, file, cloud + "/a.txt", node));
            Assert.Equal(ConsumerType.Continue, FileSyncCompare.DoFileCompareWithFileSyncType(FileSyncType.OnlyDownload, Local("new.txt", "new"), cloud + "/new.txt", null));
        }

        [Fact]
        public void IgnoredTypesAreLeftOut()
        {
            // "tmp" is ignored by the session (the server's ignoretypes), "log" by the folder.
            Assert.Equal(ConsumerType.Continue, FileSyncCompare.GetFileCompareConsumer(Local("a.tmp", "temp"), cloud + "/a.tmp", null));
            // Folder ignore types are a comma list of extensions without dots: "log" matches
            // x.log, while x.txt is kept.
            FileSyncObject folder = new FileSyncObject { local = local, space = cloud, ignoreType = "log,bak" };
            Assert.True(FileSyncCompareTask.isIgnorePath(folder, local + "/x.log"));
            Assert.False(FileSyncCompareTask.isIgnorePath(folder, local + "/x.txt"));
        }

        [Fact]
        public void UploadOnlyScanTakesFilesWrittenSinceTheLastScan()
        {
            string file = Local("a.txt", "one");
            // The first scan takes the new file as local-only.
            Assert.Equal(new[] { file }, FileSyncCompare.DiffSubNodeOnlyUpload(local, cloud).OnlyLocalFiles);

            // Read since: not taken again; written since: taken.
            File.SetLastAccessTime(file, DateTime.Now.AddMinutes(1));
            Assert.Empty(FileSyncCompare.DiffSubNodeOnlyUpload(local, cloud).OnlyLocalFiles);
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            Assert.Equal(new[] { file }, FileSyncCompare.DiffSubNodeOnlyUpload(local, cloud).OnlyLocalFiles);
        }
    }
}
