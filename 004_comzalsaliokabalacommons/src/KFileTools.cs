using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// File-system helpers. Paths may use "/" or "\"; results use "/". Failures are logged and
    /// reported through the result (false, 0, "", null) instead of thrown, unless said otherwise.
    /// </summary>
    public static class KFileTools
    {
        public class LFileNode
        {
            public LFileNode(string path, bool isdir)
            {
                this.path = path;
                this.isdir = isdir;
            }

            public string path { get; set; }
            public bool isdir { get; set; }
        }

        public static bool isFile(this string path)
        {
            return path != null && File.Exists(path);
        }

        public static bool isDir(this string path)
        {
            return path != null && Directory.Exists(path);
        }

        public static bool exists(string path)
        {
            return isFile(path) || isDir(path);
        }

        private static bool hasAttribute(string path, FileAttributes attribute)
        {
            return exists(path) && (File.GetAttributes(path) & attribute) == attribute;
        }

        public static bool isHidden(string path)
        {
            return hasAttribute(path, FileAttributes.Hidden);
        }

        public static bool isSystem(string path)
        {
            return hasAttribute(path, FileAttributes.System);
        }

        public static bool isReadonly(string path)
        {
            return hasAttribute(path, FileAttributes.ReadOnly);
        }

        /// <summary>
        /// True when another handle keeps the file from being opened exclusively (for reading, or
        /// for writing when writeable); false for a missing file.
        /// </summary>
        public static bool isLocked(string path, bool writeable = false)
        {
            if (!isFile(path)) return false;
            try
            {
                using (new FileStream(path, FileMode.Open, writeable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static void setFileOnlyRead(string path, bool onlyRead)
        {
            if (!isFile(path)) return;
            FileAttributes attributes = File.GetAttributes(path);
            File.SetAttributes(path, onlyRead ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
        }

        public static bool createDirs(this string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
                return false;
            }
        }

        private static void createParent(string path)
        {
            string parent = getParentPath(path);
            if (parent.Length > 0 && !isDir(parent)) createDirs(parent);
        }

        public static void createEmptyFile(string path)
        {
            createParent(path);
            File.Create(path).Close();
        }

        /// <summary>Writes the stream, from its position to its end, to the file.</summary>
        public static void createFile(string path, Stream data)
        {
            createParent(path);
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                data.CopyTo(fs);
        }

        public static void deleteFile(string path)
        {
            try
            {
                if (!isFile(path)) return;
                setFileOnlyRead(path, false);
                File.Delete(path);
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
            }
        }

        /// <summary>Deletes an empty folder.</summary>
        public static void deleteDir(this string path)
        {
            try
            {
                if (isDir(path)) Directory.Delete(path, false);
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
            }
        }

        /// <summary>Deletes a folder with everything in it.</summary>
        public static void deleteDirs(string path)
        {
            try
            {
                if (isDir(path)) Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
            }
        }

        public static void deleteSeedDriver(string dir)
        {
            deleteDirs(dir);
        }

        public static void copyFile(string src, string dest)
        {
            createParent(dest);
            File.Copy(src, dest, true);
        }

        public static bool moveFile(this string src, string dest)
        {
            try
            {
                createParent(dest);
                File.Move(src, dest);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e, src, dest);
                return false;
            }
        }

        public static bool moveDir(string src, string dest)
        {
            try
            {
                createParent(dest);
                Directory.Move(src, dest);
                return true;
            }
            catch (Exception e)
            {
                KLogs.error(e, src, dest);
                return false;
            }
        }

        /// <summary>Renames the file in its folder; newName is a name.</summary>
        public static bool renameFile(string path, string newName)
        {
            return moveFile(path, getParentPath(path) + "/" + getName(newName));
        }

        public static bool renameDir(string path, string newName)
        {
            return moveDir(path, getParentPath(path) + "/" + getName(newName));
        }

        /// <summary>The last segment: "a/b/c.txt" gives "c.txt".</summary>
        public static string getName(this string path)
        {
            string p = parsePath(path);
            return p.Substring(p.LastIndexOf('/') + 1);
        }

        /// <summary>The name without its extension: "a/b/c.txt" gives "c".</summary>
        public static string getPureName(this string path)
        {
            string name = getName(path);
            int dot = name.LastIndexOf('.');
            return dot > 0 ? name.Substring(0, dot) : name;
        }

        /// <summary>The extension of the name without the dot ("pdf"), "" when it has none.</summary>
        public static string getFileExt(string path)
        {
            string name = getName(path);
            int dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(dot + 1) : "";
        }

        /// <summary>The text before the last separator: "/A/b" gives "/A", "/A" gives "".</summary>
        public static string getParentPath(this string path)
        {
            string p = parsePath(path);
            int slash = p.LastIndexOf('/');
            return slash > 0 ? p.Substring(0, slash) : "";
        }

        /// <summary>"\" becomes "/" and repeated "/" collapse, as KStringTools.ParsePath.</summary>
        public static string parsePath(this string path)
        {
            return KStringTools.ParsePath(path);
        }

        /// <summary>parsePath without a trailing "/" (except for "/" itself).</summary>
        public static string parseDriverPath(this string path)
        {
            string p = parsePath(path);
            return p.Length > 1 && p.EndsWith("/") ? p.Substring(0, p.Length - 1) : p;
        }

        /// <summary>The size in bytes, 0 when the file is missing.</summary>
        public static long getFileSize(string path)
        {
            return isFile(path) ? new FileInfo(path).Length : 0;
        }

        /// <summary>The last write time in Java milliseconds, 0 when the file is missing.</summary>
        public static long getModifyTime(string path)
        {
            return exists(path) ? KTimeTools.dateTime2JavaTime(File.GetLastWriteTime(path)) : 0;
        }

        /// <summary>The last write time in Unix milliseconds, 0 when the file is missing.</summary>
        public static long getModifyUnixTime(this string path)
        {
            return exists(path) ? KTimeTools.GetUnixTime(File.GetLastWriteTime(path)) : 0;
        }

        /// <summary>The file's MD5 in lowercase hex, "" when it cannot be read.</summary>
        public static string getMD5(string path)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
                return "";
            }
        }

        /// <summary>
        /// The entries of a folder (not recursive), folders first: one row { name, "true" when a
        /// folder else "false" }. Null when the folder is missing.
        /// </summary>
        public static string[][] getDirList(this string path, bool listDirs, bool listFiles)
        {
            if (!isDir(path)) return null;
            var rows = new List<string[]>();
            if (listDirs)
                foreach (string d in Directory.GetDirectories(path))
                    rows.Add(new[] { getName(d), "true" });
            if (listFiles)
                foreach (string f in Directory.GetFiles(path))
                    rows.Add(new[] { getName(f), "false" });
            return rows.ToArray();
        }

        /// <summary>
        /// All folders (first) and files below path, recursively; with time &gt; 0 only those last
        /// written or read before that Unix time in milliseconds.
        /// </summary>
        public static List<LFileNode> FindDirectoryChildren(string path, bool listDirs, bool listFiles, long time = 0)
        {
            var nodes = new List<LFileNode>();
            if (!isDir(path)) return nodes;
            if (listDirs)
                foreach (string d in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
                    if (touchedBefore(new DirectoryInfo(d), time)) nodes.Add(new LFileNode(parsePath(d), true));
            if (listFiles)
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    if (touchedBefore(new FileInfo(f), time)) nodes.Add(new LFileNode(parsePath(f), false));
            return nodes;
        }

        private static bool touchedBefore(FileSystemInfo info, long time)
        {
            if (time <= 0) return true;
            DateTime touched = info.LastWriteTime > info.LastAccessTime ? info.LastWriteTime : info.LastAccessTime;
            return KTimeTools.GetUnixTime(touched) < time;
        }

        /// <summary>The file's text, "" when it is missing or unreadable.</summary>
        public static string readContentUTF8(string path)
        {
            return readContent(path, Encoding.UTF8);
        }

        /// <summary>The file's text in the system's ANSI code page, "" when missing.</summary>
        public static string readContentASC(string path)
        {
            return readContent(path, Encoding.Default);
        }

        private static string readContent(string path, Encoding enc)
        {
            try
            {
                return isFile(path) ? File.ReadAllText(path, enc) : "";
            }
            catch (Exception e)
            {
                KLogs.error(e, path);
                return "";
            }
        }

        public static void writeContentUTF8(string path, string content)
        {
            writeContent(path, content, new UTF8Encoding(false));
        }

        public static void writeContent(string path, string content, Encoding enc)
        {
            createParent(path);
            File.WriteAllText(path, content, enc);
        }

        /// <summary>Opens the file for reading while others may still read and write it.</summary>
        public static Stream getFileInputOnlyReadStream(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        public static byte[] ReadFile(string path)
        {
            return File.ReadAllBytes(path);
        }
    }
}
