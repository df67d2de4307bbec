/*
 * Exercises the cloud space calls against the test server: listing, folder creation, upload,
 * download with resume, rename, move, copy, lock and delete, plus the folder picker control. Each
 * test works in a fresh GUID-named folder under the admin's root "@" plus user id, so tests do not
 * see each other's files. The locking tests use the shared "@team" space and switch to a second
 * user. Files reach the server through Put, which uploads a fixture file and returns the node the
 * server now holds. Listings are compared as "name:size" strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using Xunit;

namespace kabala.Tests.Sdk
{
    /// <summary>The file jobs, through KabalaSpace, KabalaUploader and KabalaDownload as 006, 009 and 010 call them.</summary>
    [Collection("sdk")]
    public class SpaceTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fx;
        private readonly string root;

        public SpaceTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
            root = "@" + KabalaSession.getAccesskeyUserId();
        }

        private string NewDir()
        {
            return KabalaSpace.mkdir(root + "/" + Guid.NewGuid().ToString("N"), null).path;
        }

        private Spacenode Put(string spacepath, byte[] content)
        {
            // Fails the test unless the result is UPLOADRESULT_DEFAULT, then returns the server's
            // node with the path, hash and size the tests compare.
            int result = new KabalaUploader().upload(fx.LocalFile(Path.GetFileName(spacepath), content), null, spacepath, null);
            Assert.Equal(KabalaUploader.UPLOADRESULT_DEFAULT, result);
            return KabalaSpace.getnode(spacepath, true);
        }

        private static byte[] Bytes(int size, int seed)
        {
            byte[] b = new byte[size];
            // A fixed seed gives the same bytes on every run, and each test uses its own seed so
            // the files differ.
            new Random(seed).NextBytes(b);
            return b;
        }

        private static string NameAndSize(Spacenode n)
        {
            // Text after the last "/" plus ":" and the size, or "dir" for a folder, for example
            // "a.txt:12" or "sub:dir".
            return n.path.Substring(n.path.LastIndexOf('/') + 1) + ":" + (n.isfile ? n.datasize.ToString() : "dir");
        }

        [Fact]
        public void RootListsTheUsersSpaces()
        {
            List<SessionSpace> spaces = KabalaSession.listspaces(KabalaSpaceflag.All);

            // Exactly two spaces, in this order: the user's own root, then "@team".
            Assert.Equal(new[] { root, "@team" }, spaces.Select(s => s.spaceroot));
            Assert.All(spaces, s => Assert.NotNull(KabalaSpace.listdir(s.spaceroot, true, true, true)));
        }

        [Fact]
        public void MkdirMakesNestedFolders()
        {
            string top = root + "/" + Guid.NewGuid().ToString("N");

            // top does not exist before this call, so one mkdir has to make both levels.
            Spacenode made = KabalaSpace.mkdir(top + "/inner");

            Assert.Equal(top + "/inner", made.path);
            Assert.Contains(KabalaSpace.listdir(root, true, true, true), n => n.path == top && !n.isfile);
            Assert.Equal(new[] { "inner:dir" }, KabalaSpace.listdir(top, true, true, true).Select(NameAndSize));
        }

        [Fact]
        public void ListdirGivesTheFoldersOrTheFilesAsked()
        {
            string dir = NewDir();
            KabalaSpace.mkdir(dir + "/sub");
            Put(dir + "/f.txt", Encoding.UTF8.GetBytes("f"));

            // The two flags pick folders and files. (true, false) gives only "sub", and (false,
            // true) gives only the one-byte file.
            Assert.Equal(new[] { "sub:dir" }, KabalaSpace.listdir(dir, true, false, true).Select(NameAndSize));
            Assert.Equal(new[] { "f.txt:1" }, KabalaSpace.listdir(dir, false, true, true).Select(NameAndSize));
        }

        [Fact]
        public void UploadedFilesAreListedWithTheirSizes()
        {
            string dir = NewDir();
            KabalaUploader uploader = new KabalaUploader();
            ProgressEventArgs last = null;

            int first = uploader.upload(fx.LocalFile("a.txt", Encoding.UTF8.GetBytes("hello kabala")), null, dir + "/a.txt", (s, e) => last = e);
            // "hello kabala" is 12 UTF-8 bytes, and b.bin is 300 × 1024 = 307200 bytes: the sizes
            // the listing must show.
            int second = uploader.upload(fx.LocalFile("b.bin", Bytes(300 * 1024, 1)), "", dir + "/b.bin", true, null, 3, null);

            Assert.Equal(new[] { KabalaUploader.UPLOADRESULT_DEFAULT, KabalaUploader.UPLOADRESULT_DEFAULT }, new[] { first, second });
            // isOver on the last report shows the callback was given the end of the transfer.
            Assert.True(last.isOver);
            Assert.Equal(new[] { "a.txt:12", "b.bin:307200" }, KabalaSpace.listdir(dir, true, true, true).Select(NameAndSize));
        }

        [Fact]
        public void DownloadGivesTheUploadedBytes()
        {
            byte[] data = Bytes(200 * 1024, 2);
            Spacenode node = Put(NewDir() + "/report.bin", data);
            // The target's GUID folder does not exist yet, so the download has to make it.
            string local = Path.Combine(fx.Local, Guid.NewGuid().ToString("N"), "report.bin");

            // askdownload gives the URL, and download streams it to local using the node's size.
            Download down = KabalaSpace.askdownload(node.path, node.datahash, "", "", "", null);
            int result = new KabalaDownload().download(local, down.url, node.datasize, null, 3, true, fx.Local);

            Assert.Equal(KabalaDownload.DOWNLOAD_DEFAULT, result);
            Assert.Equal(data, File.ReadAllBytes(local));
        }

        [Fact]
        public void DownloadCutOffResumesWithRange()
        {
            // 3 × 1024 × 1024 = 3145728 bytes, so the transfer spans many reads and the cut falls
            // mid-file.
            byte[] data = Bytes(3 * 1024 * 1024, 3);
            Spacenode node = Put(NewDir() + "/big.bin", data);
            string local = Path.Combine(fx.Local, Guid.NewGuid().ToString("N"), "big.bin");
            // The download writes into this ".kabala" file before it becomes local, so its length
            // shows how much has arrived.
            string partial = local + ".kabala";
            long cutAt = 0;
            // The first progress report after data reached the partial file breaks the transfer; the retry resumes from there.
            KabalaUploader.ProgressEventReportDelegate report = (s, e) =>
            {
                // Only the first report that finds data throws. Every later report, including
                // those of the resumed transfer, passes through.
                if (cutAt > 0) return;
                if (File.Exists(partial) && new FileInfo(partial).Length > 0)
                {
                    cutAt = new FileInfo(partial).Length;
                    // Thrown from inside the progress callback, so the download itself meets the
                    // failure as it would a dropped connection.
                    throw new IOException("connection cut");
                }
                Thread.Sleep(150); // past the 100 ms report throttle, so the next read reports too
            };
            Thread.Sleep(150); // the throttle is shared by all downloads

            Download down = KabalaSpace.askdownload(node.path, node.datahash, "", "", "", null);
            int result = new KabalaDownload().download(local, down.url, node.datasize, report, 3, true, fx.Local);

            // The cut must come after at least one byte and before the end, within 1 to 3145727,
            // or no resume took place.
            Assert.InRange(cutAt, 1, data.Length - 1);
            Assert.Equal(KabalaDownload.DOWNLOAD_DEFAULT, result);
            Assert.Equal(data, File.ReadAllBytes(local));
        }

        [Fact]
        public void RenameKeepsTheContent()
        {
            string dir = NewDir();
            Spacenode node = Put(dir + "/old.txt", Bytes(1000, 4));

            // Takes only the new name, not a path, so the node stays in its folder.
            Spacenode renamed = KabalaSpace.rename(node.path, "new.txt", null);

            Assert.Equal(dir + "/new.txt", renamed.path);
            Assert.Null(KabalaSpace.getnode(node.path));
            Assert.Equal(node.datahash, KabalaSpace.getnode(renamed.path).datahash);
        }

        [Fact]
        public void MoveTakesTheFileIntoAFolder()
        {
            string dir = NewDir();
            Spacenode node = Put(dir + "/m.txt", Bytes(1000, 5));
            string into = KabalaSpace.mkdir(dir + "/into", "").path;

            // moves and copy take parallel lists: source i goes to target i, and each target is a
            // full path including the file name.
            KabalaSpace.moves(new List<string> { node.path }, new List<string> { into + "/m.txt" });

            Assert.Null(KabalaSpace.getnode(node.path));
            Assert.Equal(node.datahash, KabalaSpace.getnode(into + "/m.txt").datahash);
        }

        [Fact]
        public void CopyLeavesTheSourceAndMakesATwin()
        {
            string dir = NewDir();
            Spacenode node = Put(dir + "/c.txt", Bytes(1000, 6));
            string into = KabalaSpace.mkdir(dir + "/into", "").path;

            KabalaSpace.copy(new List<string> { node.path }, new List<string> { into + "/c.txt" });

            Assert.NotNull(KabalaSpace.getnode(node.path));
            Assert.Equal(node.datahash, KabalaSpace.getnode(into + "/c.txt").datahash);
        }

        [Fact]
        public void LockedFileRefusesAnotherUsersLock()
        {
            // Put into "@team" so that a second user can reach it.
            Spacenode node = Put("@team/" + Guid.NewGuid().ToString("N") + ".txt", Bytes(100, 7));

            Assert.Equal("u1", KabalaSpace.lockfile(node.path).lockuser);
            // From here on the session is user2's. The constructor makes admin current again for
            // the next test.
            fx.Use(fx.Login("user2", "user123"));
            // The server's refusal arrives as a plain Exception whose message names the lock
            // holder.
            Exception e = Assert.Throws<Exception>(() => KabalaSpace.lockfile(node.path));

            Assert.Contains("locked by u1", e.Message);
        }

        [Fact]
        public void UnlockedFileCanBeLockedByAnother()
        {
            Spacenode node = Put("@team/" + Guid.NewGuid().ToString("N") + ".txt", Bytes(100, 8));
            KabalaSpace.lockfile(node.path);

            // An empty lockuser after unlocking means no holder, which frees the file for user2.
            Assert.Equal("", KabalaSpace.unlockfile(node.path).lockuser);
            fx.Use(fx.Login("user2", "user123"));
            Assert.Equal("u2", KabalaSpace.lockfile(node.path).lockuser);
        }

        [Fact]
        public void DeleteRemovesTheFile()
        {
            string dir = NewDir();
            Spacenode node = Put(dir + "/d.txt", Bytes(100, 9));

            KabalaSpace.deletes(new List<string> { node.path });

            Assert.Null(KabalaSpace.getnode(node.path));
            Assert.Empty(KabalaSpace.listdir(dir, true, true, true));
        }

        [Fact]
        public void FolderPickerActsOnTheRightClickedNodeAndListsATickOnce()
        {
            string dir = NewDir();
            var tree = new kabala.sdk.components.MyTreeControl(false, true, true, root);
            var form = new System.Windows.Forms.Form();
            form.Controls.Add(tree);
            form.Show(); // Load lists the top folder
            // The TreeView on the first tab page holds the folders under root.
            var view = tree.Controls.OfType<System.Windows.Forms.TabControl>().Single().TabPages[0].Controls.OfType<System.Windows.Forms.TreeView>().Single();
            System.Windows.Forms.TreeNode top = view.Nodes[0];
            System.Windows.Forms.TreeNode folder = top.Nodes.Find(dir, false).Single();
            // OnNodeMouseClick is not public, so reflection raises the click as the mouse would.
            var click = typeof(System.Windows.Forms.TreeView).GetMethod("OnNodeMouseClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The selection is put on the top node, so the next check shows the control follows
            // the right-clicked node and not the selected one.
            view.SelectedNode = top;

            click.Invoke(view, new object[] { new System.Windows.Forms.TreeNodeMouseClickEventArgs(folder, System.Windows.Forms.MouseButtons.Right, 1, 0, 0) });
            Assert.Same(folder, tree.getSelectNode());

            folder.Checked = true;
            // Two left clicks on a ticked node must still list it only once.
            click.Invoke(view, new object[] { new System.Windows.Forms.TreeNodeMouseClickEventArgs(folder, System.Windows.Forms.MouseButtons.Left, 1, 0, 0) });
            click.Invoke(view, new object[] { new System.Windows.Forms.TreeNodeMouseClickEventArgs(folder, System.Windows.Forms.MouseButtons.Left, 1, 0, 0) });
            Assert.Equal(new[] { dir }, tree.getDialogCheckboxs());

            // The rename of a shown folder lists its children again under the new path.
            KabalaSpace.mkdir(dir + "/sub", null);
            // Expanded so "sub" is shown as a child while the rename takes place.
            folder.Expand();
            string name = Guid.NewGuid().ToString("N");
            // The rename waits on the input dialog and then on a message box, so a second thread
            // types the name, presses OK and closes the message.
            Thread user = kabala.Tests.Ui.JobWindows.Start(() =>
            {
                var input = kabala.Tests.Ui.JobWindows.WaitForm<kabala.sdk.components.MyInputDialog>();
                input.Invoke((System.Windows.Forms.MethodInvoker)(() => input.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = name));
                kabala.Tests.Ui.JobWindows.Click(input, "确定");
                kabala.Tests.Outlook.MailControlTests.AnswerMessage();
            });
            // Private handler. It acts on the node right-clicked earlier.
            tree.GetType().GetMethod("Item_rename_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(tree, new object[] { null, EventArgs.Empty });
            Assert.True(user.Join(kabala.Tests.Ui.JobWindows.Timeout));
            // The child is now listed as root + "/" + name + "/sub", no longer under the GUID
            // folder dir.
            Assert.Equal(new[] { root + "/" + name + "/sub" }, folder.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Name));
            form.Dispose();
        }
    }
}
