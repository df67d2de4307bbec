/*
 * Stores and reads back the last chosen browse location in a current-user registry value, which
 * the folder and file picker forms share. Both calls log and swallow any exception.
 */
using System;
using Microsoft.Win32;
using com.zalsalio.kabala.commons;

namespace kabala.sdk.components {
    class CompKits {
        public static String GetRecordSelected() {
            String v = "";
            try {
                var tmp = KRegistryTools.GetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\\\kwinclient", "RecordPath");
                // A stored path that is not an existing directory leaves the result as the empty
                // string.
                if (KFileTools.isDir(tmp)) {
                    v = tmp;
                }
            }
            catch(Exception ex) {
                KLogs.error(ex);
            }
            return v;
        }

        public static void SetRecordSelected(String selectpath) {
            try {
                KRegistryTools.SetRegistryValue(Microsoft.Win32.RegistryHive.CurrentUser, "SOFTWARE\\\\kwinclient", "RecordPath", selectpath);
            }
            catch (Exception ex) {
                KLogs.error(ex);
            }
        }
    }
}
