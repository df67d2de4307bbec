/*
 * Drives the edit helper's Editor through its private methods, signed in as the admin. Upload puts
 * a text file in a new team folder. OpenedForEdit then builds the state an edit starts from: the
 * server lock, the text at the Editor's own local path, and that file's size and time in the
 * helper JSON store under the node path. UpRelease is checked for both outcomes: an unchanged copy
 * is only unlocked, while a changed one is first uploaded as a new version. Either way the record
 * and the local file are cleared, and the file lands in today's recycled folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk;
using kabala.sdk.bean;
using kabala.sdk.upload;
using kabala.Tests.Sdk;
using Xunit;

namespace kabala.Tests.Helper
{
    /// <summary>
    /// The edit helper's decisions (kwinhelper's Editor, internal with private steps: called by
    /// reflection) against the replacement server, as the signed-in user u1.
    /// </summary>
    [Collection("sdk")]
    public class EditorTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Editor is internal, so its type is looked up by name in the assembly that holds
        /// kwinhelper.Constant.
        /// </summary>
        private static readonly Type EditorType = typeof(kwinhelper.Constant).Assembly.GetType("kwinhelper.Editor");
        private readonly ServerFixture fx;

        public EditorTests(ServerFixture fx)
        {
            this.fx = fx;
            fx.Use(fx.Admin);
        }

        private static object Call(object editor, string method, params object[] args)
        {
            // Only non-public instance methods are found; args must match the parameters in count
            // and type, and Invoke returns the result boxed, or null for a void method.
            return EditorType.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(editor, args);
        }

        private Spacenode Upload(string text)
        {
            // Each upload gets its own new team folder, so tests never meet each other's files.
            string dir = KabalaSpace.mkdir("@team/" + Guid.NewGuid().ToString("N"), null).path;
            string path = dir + "/" + Guid.NewGuid().ToString("N") + ".txt";
            Assert.True(KabalaUploader.successed(new KabalaUploader().upload(fx.LocalFile("e.txt", Encoding.UTF8.GetBytes(text)), null, path, null)));
            return KabalaSpace.getnode(path, true);
        }

        /// <summary>The state Open leaves: the file locked by u1, the local copy, and the helper record of its size and time.</summary>
        private object OpenedForEdit(Spacenode node, string text, out string local)
        {
            KabalaSpace.lockfile(node.path);
            object editor = Activator.CreateInstance(EditorType, KabalaSpace.getnode(node.path, true));
            // The path is read from the Editor's private localpath field, so the text is written
            // exactly where the Editor will look.
            local = (string)EditorType.GetField("localpath", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(editor);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllText(local, text);
            // Size and time are recorded after the write, so an untouched file matches them and
            // any later append differs.
            KJsonDb.upset("helper", node.path, "ofilesize", KFileTools.getFileSize(local) + "");
            KJsonDb.upset("helper", node.path, "ofiletime", KFileTools.getModifyTime(local) + "");
            return editor;
        }

        private static string Recycled(string name)
        {
            // The deleted-recycled folder, then a folder named by today's date string, then the
            // file name.
            return Path.Combine(KUserProfile.GetDeletedRecycled(), KTimeTools.getDateString(), name);
        }

        [Fact]
        public void UnchangedCopyIsOnlyUnlockedAndRecycled()
        {
            Spacenode node = Upload("draft");
            string local;
            object editor = OpenedForEdit(node, "draft", out local);

            Call(editor, "UpRelease", 1, 3);

            Spacenode after = KabalaSpace.getnode(node.path); // the full node, with every version
            Assert.Equal("", after.lockuser);
            Assert.Single(after.versions);
            Assert.Equal("", KJsonDb.readJson("helper", node.path));
            Assert.False(File.Exists(local));
            // The local copy was moved to the recycled folder with its content intact.
            Assert.Equal("draft", File.ReadAllText(Recycled(Path.GetFileName(local))));
        }

        [Fact]
        public void ChangedCopyIsUploadedAsANewVersionThenUnlocked()
        {
            Spacenode node = Upload("draft");
            string local;
            object editor = OpenedForEdit(node, "draft", out local);
            // Appending changes both size and time against the record, so UpRelease treats the
            // copy as edited.
            File.AppendAllText(local, " and more");

            Call(editor, "UpRelease", 1, 3);

            Spacenode after = KabalaSpace.getnode(node.path); // the full node, with every version
            Assert.Equal(2, after.versions.Count);
            // The new version's hash equals the md5 of the recycled copy, so the edited bytes were
            // uploaded before the file was recycled.
            Assert.Equal(KFileTools.getMD5(Recycled(Path.GetFileName(local))), after.datahash);
            Assert.NotEqual(node.datahash, after.datahash);
            Assert.Equal("", after.lockuser);
            Assert.Equal("", KJsonDb.readJson("helper", node.path));
            Assert.False(File.Exists(local));
        }

        [Fact]
        public void FileLockedByAnotherUserIsNotEditable()
        {
            Spacenode node = Upload("theirs");
            fx.Use(fx.Login("user2", "user123"));
            KabalaSpace.lockfile(node.path);
            fx.Use(fx.Admin);

            object editor = Activator.CreateInstance(EditorType, KabalaSpace.getnode(node.path, true));

            // The status comes back boxed and is compared by its name.
            Assert.Equal("Othrer", Call(editor, "getLockStatus").ToString());
            Assert.False((bool)Call(editor, "CanLock"));
        }
    }
}
