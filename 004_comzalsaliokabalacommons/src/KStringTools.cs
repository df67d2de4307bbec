/*
 * Static string helpers that parse numbers and booleans, normalise file paths, check and clean
 * file names, hash, join, compare without case and URL-escape long text. Several are extension
 * methods. Invalid or empty input generally yields a fallback value such as -1, "" or false
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management.Instrumentation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons {
    public static class KStringTools {
        /// <summary>
        /// The nine characters that isNameString rejects and parseNameString replaces.
        /// </summary>
        private static String[] LimitNameStrings = new String[] { @"\", "/", ":", "*", "?", "\"", "<", ">", "|"};

        /// <summary>
        /// Format "N" gives 32 hexadecimal digits with no hyphens.
        /// </summary>
        public static string randomId() {
            return Guid.NewGuid().ToString("N");
        }

        public static bool toBool(String str) {
            return toBool(str, false);
        }

        public static bool toBool(String str, bool def) {
            try {
                if (str == null || str.Length == 0) {
                    return def;
                }

                // Only text equal to "True", ignoring case, yields true; any other non-empty text
                // such as "yes" or "1" gives false, not def.
                return eq(str, (true).ToString());
            }
            catch (Exception) {
                return def;
            }
        }

        /// <summary>
        /// Returns -1 on null or unparsable input, as toInt does, so a real -1 cannot be told apart
        /// from a failure.
        /// </summary>
        public static long toLong(String str) {
            try {
                return Int64.Parse(str);
            }
            catch (Exception) {
                return -1;
            }
        }

        public static int toInt(String str) {
            try {
                return Int32.Parse(str);
            }
            catch (Exception) {
                return -1;
            }
        }
        
        /// <summary>
        /// Turns backslashes into slashes and collapses repeated slashes, so "C:\dir\\file" becomes
        /// "C:/dir/file". The loops repeat until no match is left, because a single Replace pass
        /// can leave "//" behind: "///" becomes "//" after one pass.
        /// </summary>
        public static string ParsePath(string path) {
            if (path == null || path.Length == 0) {
                return "";
            }

            while (path.IndexOf(@"\\") >= 0) {
                path = path.Replace(@"\\", "/");
            }

            while (path.IndexOf(@"\") >= 0) {
                path = path.Replace(@"\", "/");
            }

            while (path.IndexOf("//") >= 0) {
                path = path.Replace("//", "/");
            }

            return path;
        }

        /// <summary>
        /// Returns the text after the last slash of the normalised path, which is "" when the path
        /// ends in a slash. With no slash, the original input is returned unchanged.
        /// </summary>
        public static string PathName(string path) {
            string p = ParsePath(path);
            if (p.IndexOf("/") >= 0) {
                return p.Substring(p.LastIndexOf("/") + 1);
            }
            else {
                return path;
            }
        }

        public static string PathExt(string localPath) {
            if (localPath == null || localPath.Length == 0) {
                return "";
            }

            // Uses the last dot anywhere in the text, so "a.tar.gz" gives "gz" and a trailing dot
            // gives "".
            int start = localPath.LastIndexOf(".");
            if (start >= 0 && start < localPath.Length - 1) {
                return localPath.Substring(start + 1);
            }
            return "";
        }

        public static String ToMD5(this string str) {
            MD5CryptoServiceProvider myMD5 = new MD5CryptoServiceProvider();
            // Hashes the bytes of Encoding.Default, so non-ASCII input can hash differently under
            // different default code pages. The output is 32 uppercase hex digits.
            byte[] bytesmd5 = myMD5.ComputeHash(Encoding.Default.GetBytes(str));
            string str_md5 = BitConverter.ToString(bytesmd5);
            str_md5 = str_md5.Replace("-", "");

            return str_md5;
        }

        /// <summary>
        /// Uses binary units: 1536 gives "1.50 KB", 1048576 gives "1.00 MB" and 500 gives "500 B".
        /// Negative sizes give "0" with no unit.
        /// </summary>
        public static String formatSize(long filesize) {
            if (filesize < 0) {
                return "0";
            }

            if (filesize >= 1073741824L) {
                return String.Format("{0:0.00} GB", filesize / 1073741824.0);
            }

            if (filesize >= 1048576L) {
                return String.Format("{0:0.00} MB", filesize / 1048576.0);
            }

            if (filesize >= 1024L) {
                return String.Format("{0:0.00} KB", filesize / 1024.0);
            }

            return String.Format("{0:0} B", filesize);
        }

        /// <summary>
        /// Tells whether any non-null element equals param, ignoring case under the current
        /// culture.
        /// </summary>
        public static bool stringExit(this String[] str, String param) {
            if (str == null || str.Length == 0 || param == null) {
                return false;
            }

            foreach (String s in str) {
                if (s != null && s.Equals(param, StringComparison.CurrentCultureIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        public static bool isNameString(string sName) {
            if (sName == null || sName.Length == 0) {
                return false;
            }

            for (int i = 0; i < LimitNameStrings.Length; i++) {
                if (sName.Contains(LimitNameStrings[i])) {
                    return false;
                }
            }

            return true;
        }

        public static string parseNameString(string sName) {
            return parseNameString(sName, " ");
        }

        /// <summary>
        /// Replaces each forbidden character with defaultValue, which is " " in the one-argument
        /// overload, so "a:b?c" becomes "a b c". Null or empty input gives "".
        /// </summary>
        public static string parseNameString(string sName, string defaultValue) {
            if (sName == null || sName.Length == 0) {
                return "";
            }

            for (int i = 0; i < LimitNameStrings.Length; i++) {
                if (sName.Contains(LimitNameStrings[i])) {
                    while (sName.Contains(LimitNameStrings[i])) {
                        sName = sName.Replace(LimitNameStrings[i], defaultValue);
                    }
                }
            }

            return sName;
        }

        public static string list2string(List<string> list, String str) {
            return strings2string(list.ToArray(), str);
        }

        public static string strings2string(string[] data, String str) {
            if (data == null || data.Length == 0) {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            // A separator follows every element and the last one is cut off, so {"a","b"} with ","
            // gives "a,b".
            for (int i = 0; i < data.Length; i++) {
                sb.Append(data[i]).Append(str);
            }
            string tip = sb.ToString();
            return tip.Substring(0, tip.Length - str.Length);
        }

        /// <summary>
        /// Two nulls are equal and a null never equals a non-null. Otherwise the comparison ignores
        /// case under the current culture.
        /// </summary>
        public static bool eq(this string s1, string s2) {
            if (s1 == null && s2 == null) {
                return true;
            }

            if (s1 == null) {
                return false;
            }

            if (s2 == null) {
                return false;
            }

            if (s1 != null && s1.Length == 0 && s2 != null && s2.Length == 0) {
                return true;
            }

            return s1.Equals(s2, StringComparison.CurrentCultureIgnoreCase);
        }

        public static String escapHttpdata(String data) {
            if (data == null || data.Length == 0) {
                return data;
            }

            int datalength = data.Length;
            int splitSize = 2048;

            if (data.Length <= splitSize) {
                return Uri.EscapeDataString(data);
            }

            StringBuilder sb = new StringBuilder();

            // Escapes in slices of at most 2048 characters and joins the results. A 5000-character
            // input gives nums = 2 and slices of 2048, 2048 and 904. When the length is an exact
            // multiple of 2048, the last pass escapes an empty slice.
            int nums = data.Length / splitSize;
            for (int i = 0; i <= nums; i++) {
                int rest = datalength - (i * splitSize);
                String restData = "";
                if (rest > splitSize) {
                    restData = data.Substring(i * splitSize, splitSize);
                }
                else {
                    restData = data.Substring(i * splitSize, rest);
                }

                sb.Append(Uri.EscapeDataString(restData));
            }

            return sb.ToString();
        }
    }
}
