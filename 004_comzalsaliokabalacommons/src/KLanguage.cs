using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// Texts of one language, read from &lt;exe folder or basePath&gt;/language/&lt;lang&gt;.lang: UTF-8,
    /// one key=value per line (the text after the first '='; "\n" in a value is a line break;
    /// lines starting with # are skipped). A missing key gives "".
    /// </summary>
    public class KLanguage
    {
        private static Dictionary<string, string> texts = new Dictionary<string, string>();
        private static string basePath;
        private static string currentLanguage = "";

        public static void initLanguage(string language)
        {
            initLanguage(KCommonTools.getExeParentPath(), language);
        }

        public static void initLanguage(string basePath, string language)
        {
            KLanguage.basePath = basePath;
            setCurrentLanage(language);
        }

        /// <summary>
        /// Loads the file of the language; when it has no file the texts loaded before stay.
        /// </summary>
        public static void setCurrentLanage(string language)
        {
            string file = (basePath ?? KCommonTools.getExeParentPath()) + "/language/" + language + ".lang";
            if (!File.Exists(file))
            {
                KLogs.info("language file missing", file);
                return;
            }
            var table = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0)
                    continue;
                table[line.Substring(0, eq)] = line.Substring(eq + 1).Replace("\\n", "\n");
            }
            texts = table;
            currentLanguage = language;
        }

        public static string getCurrentLanage()
        {
            return currentLanguage;
        }

        public static string getValue(string key)
        {
            string text;
            return key != null && texts.TryGetValue(key, out text) ? text : "";
        }

        public static string getValue(string key, params string[] args)
        {
            return string.Format(getValue(key), args);
        }
    }
}
