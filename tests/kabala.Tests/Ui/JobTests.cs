/*
 * Runs each kabala.ui job against the server fixture the way the programs start them, then checks
 * the result on the server or on disk. Tests first build their input, either as cloud folders made
 * through KabalaSpace and KabalaUploader or as local folders, under a fresh random name.
 * JobWindows.ShowUI then runs the job on its own STA thread and waits until the job's windows
 * close. Each test then checks the JobStat counts and the content, comparing bytes on disk or the
 * server's datahash with an MD5 of the source.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using kabala.ui;
using Xunit;

namespace kabala.Tests.Ui
{
    /// <summary>The jobs of kabala.ui against the replacement server, each built and shown in its progress window as 009 and 010 do.</summary>
    [Collection("sdk")]
    public class JobTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        private readonly string root;
        /// <summary>
        /// Fixed seeds give the same bytes every run: A is 1000 bytes and B is 300 * 1024 = 307200
        /// bytes, so the expected hashes never change.
        /// </summary>
        private static readonly byte[] A = Bytes(1000, 11);
        private static readonly byte[] B = Bytes(300 * 1024, 12);

        public JobTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            JobWindows.LoadLanguage();
            // Every folder that NewDir makes sits under this root, which is "@" followed by the
            // session's access key user id.
            root = "@" + KabalaSession.getAccesskeyUserId();
        }

        public static byte[] Bytes(int size, int seed)
        {
            byte[] b = new byte[size];
            new Random(seed).NextBytes(b);
            return b;
        }

        public static string Md5(byte[] data)
        {
            // Gives the lowercase hex digest with the dashes removed, so "AB-01" becomes "ab01".
            // This is the form the datahash checks compare against once the datahash is lowercased
            // too.
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
        }

        private string NewDir()
        {
            // A 32-character random folder name keeps tests from sharing or colliding with earlier
            // leftovers. The path used is the one mkdir returns.
            return KabalaSpace.mkdir(root + "/" + Guid.NewGuid().ToString("N"), null).path;
        }

        /// <summary>A cloud folder "docs" holding a.txt and b.bin, in a new folder.</summary>
        private string CloudDocs()
        {
            string docs = KabalaSpace.mkdir(NewDir() + "/docs", null).path;
            // The upload's success is asserted here, so that a later failure points at the job
            // under test and not at the setup.
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("a.txt", A), null, docs + "/a.txt", null)));
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("b.bin", B), null, docs + "/b.bin", null)));
            return docs;
        }

        private string LocalDir()
        {
            // Each call gives a new empty folder under the fixture's local folder, so download
            // targets start without any files.
            string dir = Path.Combine(fx.Local, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>a.txt and b.bin under the cloud folder dir, with A's and B's content.</summary>
        private static void AssertDocs(string dir)
        {
            Assert.Equal(Md5(A), KabalaSpace.getnode(dir + "/a.txt", true).datahash.ToLower());
            Assert.Equal(Md5(B), KabalaSpace.getnode(dir + "/b.bin", true).datahash.ToLower());
        }

        [Fact]
        public void UploadOfALocalFolderSendsItsFiles()
        {
            string ldir = Path.Combine(LocalDir(), "docs");
            Directory.CreateDirectory(ldir);
            File.WriteAllBytes(Path.Combine(ldir, "a.txt"), A);
            File.WriteAllBytes(Path.Combine(ldir, "b.bin"), B);
            string updir = NewDir();

            // as KabalaUI.LanuchUpload builds it for 009's upload of a chosen folder
            JobStat stat = JobWindows.ShowUI(new UploadJobImpl(updir, KFileTools.getParentPath(ldir), new string[] { ldir }));

            // There are two success entries, one for each uploaded file.
            Assert.Equal(2, stat.successDatas.Count);
            // Because the base path given is the parent of ldir, the folder name "docs" is kept
            // under updir.
            AssertDocs(updir + "/docs");
        }

        [Fact]
        public void DownloadGivesTheFilesAndASecondRunSkipsTheEqualOnes()
        {
            string docs = CloudDocs();
            string ldir = LocalDir();

            // as KabalaUI.LanuchDownload builds it for 009's download into a chosen folder
            JobStat first = JobWindows.ShowUI(new DownloadJobImpl(ldir, new string[] { docs }));
            // The second run uses the same target, so both files are already there with equal
            // content.
            JobStat second = JobWindows.ShowUI(new DownloadJobImpl(ldir, new string[] { docs }));

            Assert.Equal(A, File.ReadAllBytes(Path.Combine(ldir, "docs", "a.txt")));
            Assert.Equal(B, File.ReadAllBytes(Path.Combine(ldir, "docs", "b.bin")));
            // The first run succeeds on 2 files and skips 0. The second at 101 succeeds on 0 and
            // skips 2.
            Assert.Equal(new[] { 2, 0 }, new[] { first.successDatas.Count, first.skipDatas.Count });
            Assert.Equal(new[] { 0, 2 }, new[] { second.successDatas.Count, second.skipDatas.Count });
        }

        [Fact]
        public void CopyPutsTheFilesIntoAnotherFolder()
        {
            string docs = CloudDocs();
            string dest = NewDir();

            JobStat stat = JobWindows.ShowUI(new CopyJobImpl(dest, new string[] { docs }));

            Assert.Equal(2, stat.successDatas.Count);
            AssertDocs(dest + "/docs");
            // The source is checked as well, since a copy must leave docs unchanged.
            AssertDocs(docs);
        }

        [Fact]
        public void CopyIntoItselfOrItsChildIsRefused()
        {
            string docs = CloudDocs();

            // The check runs in the constructor, before any window opens, and throws with this
            // message for the folder itself and, at 123, for a path below it that need not exist.
            Assert.Equal("禁止操作", Assert.Throws<Exception>(() => new CopyJobImpl(docs, new string[] { docs })).Message);
            Assert.Equal("禁止操作", Assert.Throws<Exception>(() => new CopyJobImpl(docs + "/sub", new string[] { docs })).Message);
        }

        [Fact]
        public void ServerCopyCopiesTheFolderOnTheServer()
        {
            string docs = CloudDocs();
            string dest = NewDir();

            JobStat stat = JobWindows.ShowUI(new CopyServerJobImpl(dest, new string[] { docs }));

            // The server copy counts the whole folder as one success, where CopyJobImpl at 112
            // counts two files.
            Assert.Single(stat.successDatas);
            AssertDocs(dest + "/docs");
            AssertDocs(docs);
        }

        [Fact]
        public void ServerCopyMakesAnEmptyFolder()
        {
            string empty = KabalaSpace.mkdir(NewDir() + "/empty", null).path;
            string dest = NewDir();

            JobStat stat = JobWindows.ShowUI(new CopyServerJobImpl(dest, new string[] { empty }));

            Assert.Single(stat.successDatas);
            // The copied node exists and is a folder, although it has no children to compare.
            Assert.False(KabalaSpace.getnode(dest + "/empty").isfile);
        }

        [Fact]
        public void ServerCopyOntoAnExistingNameMakesACopyName()
        {
            string docs = CloudDocs();

            // The file is copied into the folder that already holds it, so the name a.txt is
            // taken.
            JobWindows.ShowUI(new CopyServerJobImpl(docs, new string[] { docs + "/a.txt" }));

            // The copy name keeps the extension after the added suffix, and its content still
            // hashes to A.
            Assert.Equal(Md5(A), KabalaSpace.getnode(docs + "/a - 副本.txt", true).datahash.ToLower());
        }

        [Fact]
        public void MoveTakesTheFilesAndRemovesTheEmptiedFolder()
        {
            string docs = CloudDocs();
            string dest = NewDir();
            // The moved paths' parent is used as the source base, so "docs" keeps its name under
            // dest.
            string[] spacepaths = { docs };

            // as 010's DoMoves builds it
            JobStat stat = JobWindows.ShowUI(new MoveJobImpl(KFileTools.getParentPath(spacepaths[0]), dest, spacepaths));

            Assert.Equal(2, stat.successDatas.Count);
            AssertDocs(dest + "/docs");
            // The emptied source folder no longer exists, so getnode gives null.
            Assert.Null(KabalaSpace.getnode(docs));
        }

        [Fact]
        public void DeleteRemovesTheNodes()
        {
            string docs = CloudDocs();
            string[] spacepaths = { docs + "/a.txt", docs + "/b.bin" };

            // as 010's DoDeletes builds it
            JobStat stat = JobWindows.ShowUI(new DeleteJobImpl(KabalaSpace.getnodes(spacepaths.ToList(), true)));

            Assert.Equal(2, stat.successDatas.Count);
            // Only the two files are removed, and the docs folder itself stays, now empty.
            Assert.Empty(KabalaSpace.listdir(docs, true, true, true));
        }

        [Fact]
        public void LoaderOverlayClosesWhenItsWorkFails()
        {
            var loader = new LoaderForm();
            loader.Show();

            // Here the work throws, and the test expects the overlay to dispose itself anyway.
            loader.Loader(() => { throw new IOException("the work failed"); });

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // DoEvents pumps this thread's messages so that whatever closes the form can run. The
            // loop ends on disposal or after 10 seconds, and the assert below then tells the two
            // apart.
            while (!loader.IsDisposed && sw.Elapsed.TotalSeconds < 10)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Assert.True(loader.IsDisposed);
        }
    }
}
