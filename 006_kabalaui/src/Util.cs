using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using com.zalsalio.kabala.commons;
using commons;
using kabala.sdk.bean;

namespace kabala.ui
{
    /// <summary>
    /// Path helpers of the jobs.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// A local path given with the long-path prefix "\\?\", which parsePath turns into
        /// "/?/": the path without it, e.g. "/?/C:/a.txt" gives "C:/a.txt" ("/?/tmp/a" gives
        /// "/tmp/a" where paths start at "/").
        /// </summary>
        public static string getLocalPath(string path)
        {
            string p = KFileTools.parsePath(path);
            if (!p.StartsWith("/?/"))
            {
                return p;
            }
            p = p.Substring(3);
            return Path.IsPathRooted(p) ? p : "/" + p;
        }

        /// <summary>
        /// The server path of a file whose name carries a version number ("name_V3.ext"): the
        /// same path without it ("name.ext"). Any other path comes back unchanged.
        /// </summary>
        public static string getServerPath(string path)
        {
            Match m = Regex.Match(KFileTools.getPureName(path), "^(.+)_[Vv][0-9]+$");
            if (!m.Success)
            {
                return path;
            }
            string ext = KFileTools.getFileExt(path);
            string parent = KFileTools.getParentPath(path);
            return (parent.Length > 0 ? parent + "/" : "") + m.Groups[1].Value + (ext.Length > 0 ? "." + ext : "");
        }

        /// <summary>
        /// Folder that keeps the local files a download replaces; callers add the date folder.
        /// </summary>
        public static string getLocalRecycled()
        {
            return KFileTools.parseDriverPath(KUserProfile.GetDeletedRecycled());
        }

        /// <summary>
        /// Records beside localpath ("&lt;localpath&gt;.info.json") the server file it was
        /// transferred with (the node's path, "" when the node was new), its hash and the time.
        /// </summary>
        public static void createInfoFile(string localpath, Spacenode node)
        {
            Dictionary<string, object> info = new Dictionary<string, object>();
            info.Add("spacepath", node == null ? "" : node.path);
            info.Add("datahash", KFileTools.getMD5(localpath));
            info.Add("uploadtime", KTimeTools.getTimeString());
            KFileTools.writeContentUTF8(localpath + ".info.json", KJsonTools.Map2Json(info));
        }
    }
}
