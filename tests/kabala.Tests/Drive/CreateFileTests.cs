/*
 * Calls DokanFileSystem.CreateFile directly, as the Dokan driver would, over a RemoteFileSystem on
 * OnlineFsctrl. It checks that the root opens as a folder, a new folder under the root is refused,
 * and a missing file is not found. It also checks that an uploaded file opens and reads back its
 * bytes through the local cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using bratevio.dokan;
using DokanNet;
using kabala.sdk;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using Xunit;
using FileAccess = DokanNet.FileAccess;

namespace kabala.Tests.Drive
{
    /// <summary>
    /// DokanFileSystem.CreateFile's rules on the online store (RemoteFileSystem) against the
    /// replacement server, called as the Dokan driver calls it, from this process.
    /// </summary>
    [Collection("sdk")]
    public class CreateFileTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        private readonly DokanFileSystem fs;

        public CreateFileTests(ServerFixture fx)
        {
            this.fx = fx;
            // xUnit builds a new instance for each test, so this setup runs before every test and
            // each one gets its own DokanFileSystem.
            fx.Use(fx.Admin);
            fs = new DokanFileSystem(new RemoteFileSystem(new OnlineFsctrl()));
        }

        private static MockDokanFileInfo Info(bool isDirectory)
        {
            // CreateFile sees this process as the caller, and IsDirectory is only the starting
            // value, which CreateFile may change.
            return new MockDokanFileInfo() { ProcessId = Process.GetCurrentProcess().Id, IsDirectory = isDirectory };
        }

        /// <summary>"My files", the admin's own space, as a folder of the drive's root.</summary>
        private static string MySpace()
        {
            // The space is reached as a top folder named after its spacename, with the leading
            // backslash that Dokan paths carry.
            return "\\" + KabalaSession.parseSpaceOfSpaceType("userdoc").spacename;
        }

        [Fact]
        public void RootOpensAsAFolder()
        {
            MockDokanFileInfo info = Info(false);

            // The root is opened with IsDirectory false, yet it must come back marked as a folder.
            Assert.Equal(DokanResult.Success, fs.CreateFile("\\", FileAccess.ReadData, FileShare.ReadWrite, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            Assert.True(info.IsDirectory);
        }

        [Fact]
        public void NewFolderUnderTheRootIsRefused()
        {
            MockDokanFileInfo info = Info(true);

            Assert.Equal(DokanResult.AccessDenied, fs.CreateFile("\\NewSpace", FileAccess.GenericRead, FileShare.ReadWrite, FileMode.CreateNew, FileOptions.None, FileAttributes.Normal, info));
            // The refusal must also leave no folder at the local path that DokanPath maps this
            // drive path to.
            Assert.False(Directory.Exists(DokanPath.ParseLocalFromDokan("\\NewSpace")));
        }

        [Fact]
        public void MissingFileIsNotFound()
        {
            string path = MySpace() + "\\" + Guid.NewGuid().ToString("N") + ".txt";

            Assert.Equal(DokanResult.FileNotFound, fs.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, Info(false)));
        }

        [Fact]
        public void ExistingCloudFileOpensWithItsBytesFromTheCache()
        {
            string name = Guid.NewGuid().ToString("N") + ".txt";
            byte[] content = Encoding.UTF8.GetBytes("cloud bytes");
            // The file is first put into the user's own space with the upload client. The "@" +
            // user id path is expected to be the same space that MySpace shows as a top folder.
            Assert.Equal(KabalaUploader.UPLOADRESULT_DEFAULT, new KabalaUploader().upload(fx.LocalFile(name, content), null, "@" + KabalaSession.getAccesskeyUserId() + "/" + name, null));
            string path = MySpace() + "\\" + name;
            MockDokanFileInfo info = Info(false);
            NtStatus status = DokanResult.Unsuccessful;

            // The open downloads the file in the progress window, on a UI thread as the drive's callers.
            Thread t = new Thread(() => status = fs.CreateFile(path, FileAccess.GenericRead, FileShare.Read, FileMode.Open, FileOptions.None, FileAttributes.Normal, info));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Sixty seconds bounds the download, so an open that hangs fails the test instead of
            // blocking the run.
            Assert.True(t.Join(60000), "the open did not end");

            Assert.Equal(DokanResult.Success, status);
            byte[] read = new byte[64];
            int n;
            Assert.Equal(DokanResult.Success, fs.ReadFile(path, read, out n, 0, info));
            fs.Cleanup(path, info);
            fs.CloseFile(path, info);
            // Only the n bytes that ReadFile reported are compared.
            Array.Resize(ref read, n);
            Assert.Equal(content, read);
            // The cached copy on local disk must hold the same bytes.
            Assert.Equal(content, File.ReadAllBytes(DokanPath.ParseLocalFromDokan(path)));
        }
    }
}
