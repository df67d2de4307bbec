/*
 * Checks how the offline drive's sync rules on a single changed file, and how it replays Explorer
 * operations on the server. Every test uploads one or more versions of a file named after a fresh
 * GUID, writes the copy the drive's cache would hold, and in two cases records a swap entry tying
 * that copy to a cloud node. It then hands a "changed" row for the drive path to
 * DoSyncChangedFiles and asserts the SyncResult. The last test works on paths alone and does not
 * touch the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using bratevio.dokan;
using bratevio.dokan.offline;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using Xunit;
using SyncResult = bratevio.dokan.offline.OfflineSyncHelper.SyncResult;

namespace kabala.Tests.Offline
{
    /// <summary>
    /// The offline sync's decision for a file changed in the offline drive
    /// (OfflineSyncHelper.DoSyncChangedFiles, the "changed" rows of OfflineSyncWindow), from the
    /// cached copy, its swap record and the server's node.
    /// </summary>
    [Collection("sdk")]
    public class ReplayTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        /// <summary>
        /// A new GUID name per test instance keeps each test's cloud file and cache copy apart from
        /// the others.
        /// </summary>
        private readonly string name = Guid.NewGuid().ToString("N") + ".txt";
        private readonly string dokanpath;

        public ReplayTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            // Drive path in backslash form: "\" + the name of the user's "userdoc" space + "\" +
            // the file name. DokanPath maps it to both the cloud path and the cache path.
            dokanpath = "\\" + KabalaSession.parseSpaceOfSpaceType("userdoc").spacename + "\\" + name;
        }

        /// <summary>Uploads a version of the cloud file; returns its node.</summary>
        private Spacenode Cloud(string content)
        {
            // Each call uploads over the same cloud path, so a second call makes a newer version,
            // and the node returned is the one now on the server.
            string spacepath = DokanPath.ParseSpaceFromDokan(dokanpath);
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile(name, Encoding.UTF8.GetBytes(content)), null, spacepath, null)));
            return KabalaSpace.getnode_strictly(spacepath, false);
        }

        /// <summary>The copy in the offline drive's cache.</summary>
        private string Cached(string content)
        {
            string local = DokanPath.ParseLocalFromDokan(dokanpath);
            // The cache folder of the space may not exist yet in a fresh test home.
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, content);
            return local;
        }

        private SyncResult Decide()
        {
            return OfflineSyncHelper.DoSyncChangedFiles(new OfflineSyncHelper.Logger() { path = dokanpath, op = "changed", isfile = true });
        }

        [Fact]
        public void CopyEqualToTheCloudIsSame()
        {
            Cloud("one");
            Cached("one");

            Assert.Equal(SyncResult.SAME, Decide());
        }

        [Fact]
        public void CopyOfAnOlderVersionIsDownloaded()
        {
            Cloud("v1");
            Cloud("v2");
            // The copy matches v1 while the server holds v2, and no swap record marks the copy as
            // edited, so the copy is the older side.
            Cached("v1");

            Assert.Equal(SyncResult.DOWNLOAD, Decide());
        }

        [Fact]
        public void CopyEditedOnAnUnchangedCloudFileIsUploaded()
        {
            Spacenode node = Cloud("v1");
            // The swap record ties the edited copy to node v1, which is still current on the
            // server, so only the local side changed.
            DokanIO.SetLocalSwapInfo(Cached("edited offline"), node);

            Assert.Equal(SyncResult.UPLOAD, Decide());
        }

        [Fact]
        public void FileChangedOnBothSidesIsAConflict()
        {
            DokanIO.SetLocalSwapInfo(Cached("edited offline"), Cloud("v1"));
            // After this upload, the server's node is no longer the one in the swap record, while
            // the copy also differs from it.
            Cloud("v2 from the cloud");

            Assert.Equal(SyncResult.CONFLICT, Decide());
        }

        [Fact]
        public void ExplorerRowsAreReplayedOnTheServer()
        {
            string dir = dokanpath.Replace(".txt", "");
            string renamed = dokanpath.Replace(".txt", "-renamed.txt");
            Directory.CreateDirectory(DokanPath.ParseLocalFromDokan(dir));
            var made = new OfflineSyncHelper.Logger() { path = dir, op = "createdirectory", isfile = false };
            Cloud("v1");

            Assert.Equal(SyncResult.CREATED, OfflineSyncHelper.DoSyncExplorerCreateDirectory(made));
            // The second replay of the same row finds the folder already made and reports EXIST
            // instead of making it again.
            Assert.Equal(SyncResult.EXIST, OfflineSyncHelper.DoSyncExplorerCreateDirectory(made));
            Assert.Equal(SyncResult.RENAME, OfflineSyncHelper.DoSyncExplorerRenameFile(new OfflineSyncHelper.Logger() { path = dokanpath, newpath = renamed, op = "rename", isfile = true }));
            // The move's target is the folder replayed above, so this step depends on that replay
            // having run first.
            Assert.Equal(SyncResult.MOVE, OfflineSyncHelper.DoSyncExplorerMoveFile(new OfflineSyncHelper.Logger() { path = renamed, newpath = dir + "\\" + name, op = "move", isfile = true }));
            Assert.NotNull(KabalaSpace.getnode_strictly(DokanPath.ParseSpaceFromDokan(dir + "\\" + name), false));
        }

        [Fact]
        public void ChangedFileFollowsTheRenameOrMoveOfItsFolder()
        {
            // A folder "a" that holds a copy of "My files": only the leading "/My files/a" is the folder.
            var written = new OfflineSyncHelper.Logger() { path = "/My files/a/My files/a.txt", op = "writefile", isfile = true };
            var renamed = new OfflineSyncHelper.Logger() { path = "/My files/a", newpath = "/My files/b", op = "rename", isfile = false };
            var moved = new OfflineSyncHelper.Logger() { path = "/My files/a", newpath = "/My files/z/a", op = "move", isfile = false };

            // Only the leading folder part of the written path is replaced. For example, "/My
            // files/a" + "/My files/a.txt" becomes "/My files/b" + "/My files/a.txt", and the
            // inner "My files" stays as it is.
            Assert.Contains("/My files/b/My files/a.txt", OfflineSyncHelper.GetFileChangedLoggers(new List<OfflineSyncHelper.Logger> { written, renamed }));
            Assert.Contains("/My files/z/a/My files/a.txt", OfflineSyncHelper.GetFileChangedLoggers(new List<OfflineSyncHelper.Logger> { written, moved }));
        }
    }
}
