/*
 * Tracks, per WPS PDF process and file, whether a save of that PDF is in progress. wpspdf_saving
 * marks the key when the wpspdf process saves one .pdf path to another .pdf path, wpspdf_IsSaving
 * checks the mark, and wpspdf_reset clears it. Keys are processId + "_" + parseDriverPath(path),
 * and all access to the shared dictionary happens under a lock on that dictionary.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Collections.Generic;

namespace bratevio.dokan
{
    class DokanpluginOfWps
    {
        /// <summary>
        /// Only key presence matters. The values are always empty strings.
        /// </summary>
        private static Dictionary<string, string> wpspdf_SavingRemoved = new Dictionary<string, string>();
        private static bool isWpspdf(KContext context)
        {
            // Matches the process name against "wpspdf" using KStringTools.eq.
            return KStringTools.eq(DokanProcess.GetProcessName(context.processId), "wpspdf");
        }
        public static void wpspdf_reset(KContext context, string dokanpath)
        {
            try
            {
                if (!isWpspdf(context))
                {
                    return;
                }
                // Built the same way as in wpspdf_saving, so a reset clears exactly the key set
                // there.
                string key = context.processId + "_" + KFileTools.parseDriverPath(dokanpath);
                lock (wpspdf_SavingRemoved) { wpspdf_SavingRemoved.Remove(key); }
                KLogs.info("wpspdf_reset " + key);
            }
            catch (Exception ex)
            {
                KLogs.error(ex, dokanpath);
            }
        }
        public static void wpspdf_saving(KContext context, string dokanpath, string dokannewpath)
        {
            try
            {
                // 源文件路径必须是PDF
                if (!dokanpath.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                // 备份文件路径必须是PDF
                if (!dokannewpath.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                // 必须是WPS的PDF编辑器
                if (!isWpspdf(context))
                {
                    return;
                }
                // Reached only when both paths end in .pdf (case-insensitive) and the caller is
                // wpspdf. The key uses the source path, not dokannewpath.
                string key = context.processId + "_" + KFileTools.parseDriverPath(dokanpath);
               
                lock (wpspdf_SavingRemoved) { wpspdf_SavingRemoved[key] = ""; }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, dokanpath);
            }
        }

        public static bool wpspdf_IsSaving(KContext context, string dokanpath)
        {
            try
            {
                // 源文件路径必须是PDF
                if (!dokanpath.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
                {
                    return false;
                }


                // 必须是WPS的PDF编辑器
                if (!isWpspdf(context))
                {
                    return false;
                }

                string key = context.processId + "_" + KFileTools.parseDriverPath(dokanpath);
                // Returns false for non-PDF paths, other processes, or any exception, so callers
                // see "not saving" by default.
                lock (wpspdf_SavingRemoved) { return wpspdf_SavingRemoved.ContainsKey(key); }
            }
            catch (Exception ex)
            {
                KLogs.error(ex, dokanpath);
                return false;
            }
        }
    }
}
