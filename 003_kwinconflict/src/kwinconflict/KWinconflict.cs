/*
 * Implements an Explorer icon overlay handler exposed as a COM class. IsMemberOf asks an
 * IconService, reached over a per-session IPC remoting URL, whether a path is in conflict.
 * GetOverlayInfo writes the embedded icon to the temp folder once and copies that file's path into
 * the shell's buffer. GetPriority returns a fixed value. Register and Unregister add or remove the
 * class under ShellIconOverlayIdentifiers, then tell the shell that associations changed.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using bratevio;

namespace kwinconflict
{
    [ComVisible(true)]
    [Guid("B8FA9E43-38E6-4654-8A13-FF905AD22CE5")]
    public class KWinConflict : IShellIconOverlayIdentifier
    {
        private const int S_OK = 0;
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// This method is called by explorer.exe to ask this COM object if it
        /// is responsible for the file that is currently being processed.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public int IsMemberOf(string path, uint attributes)
        {
            string servicename = "";
            try
            {
                int sessionId = Process.GetCurrentProcess().SessionId;
                servicename = "ipc://bratevio" + sessionId + "/iconServiceConflict";
                // Activator.GetObject only builds a proxy, so an unreachable service fails at the
                // conflict call and lands in the catch.
                IconService svc = (IconService)Activator.GetObject(typeof(IconService), servicename);
                if (svc.conflict(path))
                {
                    ShellInterop.print("IsMemberOf true path=" + path+ " ipc=" + servicename);
                    return S_OK;
                }
                else
                {
                    ShellInterop.print("IsMemberOf false path=" + path + " ipc=" + servicename);
                }
            }
            catch(Exception e)
            {
                ShellInterop.print("IsMemberOf Exception=" +e.Message + " ipc=" + servicename);
            }

            // A false answer and any exception both end here, and any result other than S_OK means
            // the overlay is not shown for this path.
            return -1;
        }

        private string GetIconFilePath()
        {
            // The file name comes from the runtime type name, so this class uses
            // "KWinConflict.ico" in the temp directory.
            string _fileNameToUse = Path.Combine(Path.GetTempPath(), this.GetType().Name + ".ico");

            // if file exists already, do not try to save it
            if (!string.IsNullOrEmpty(_fileNameToUse) && File.Exists(_fileNameToUse))
                return _fileNameToUse;

            // The resource icon is loaded only when the temp file does not exist yet.
            Icon icon = kwinconflict.Properties.Resources.conflict;
            try
            {
                // delete the file
                if (File.Exists(_fileNameToUse))
                    File.Delete(_fileNameToUse);

                // write the file
                using (FileStream fs = new FileStream(_fileNameToUse, FileMode.Create))
                {
                    icon.Save(fs);
                    // Flush(true) pushes the bytes to disk before the path is handed to the shell.
                    fs.Flush(true);
                }
                return _fileNameToUse;
            }
            catch (Exception ex)
            {
                ShellInterop.print("An exception occured getting overlay info." + ex.Message);
            }
            // Returning null tells GetOverlayInfo to answer E_FAIL.
            return null;
        }
        public int GetOverlayInfo(
            IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            pdwFlags = 0;
            pIndex = 0;

            // The first call creates the icon file, and later calls reuse it.
            string _fileNameToUse = GetIconFilePath();            
            pdwFlags = 0;
            pIndex = 0;

            try
            {
                if (String.IsNullOrEmpty(_fileNameToUse))
                {
                    ShellInterop.print("icon path is null " + _fileNameToUse);
                    return E_FAIL;
                }

                // UTF-16 uses two bytes per character. A 40-character path gives 80 bytes, so the
                // copy happens only when cchMax exceeds 82. Otherwise nothing is written, and the
                // method still returns S_OK.
                byte[] fileNameByteArray = System.Text.UnicodeEncoding.Unicode.GetBytes(_fileNameToUse);
                if ((fileNameByteArray.Length + sizeof(char)) < cchMax)
                {
                    for (int i = 0; i < fileNameByteArray.Length; i++)
                    {
                        Marshal.WriteByte(pwszIconFile, i, fileNameByteArray[i]);
                    }
                    // These two zero bytes form the UTF-16 null terminator.
                    Marshal.WriteByte(pwszIconFile, fileNameByteArray.Length, 0);
                    Marshal.WriteByte(pwszIconFile, fileNameByteArray.Length + 1, 0);
                }
                // ISIOI_ICONFILE alone tells the shell to read the icon from the file path and to
                // ignore pIndex.
                pdwFlags = (uint)ISIOI.ISIOI_ICONFILE;
                return S_OK;
            }
            catch (Exception ex)
            {
                ShellInterop.print("An exception occured getting overlay info." + ex.Message);
                return E_FAIL;
            }
        }

        public int GetPriority(out int priority)
        {
            // The shell accepts priorities from 0 to 100, and 0 is the highest.
            priority = 10;
            return S_OK;
        }

        [ComRegisterFunction()]
        public static void Register(System.Type t)
        {
            try
            {
                RegistryKey key;
                // The leading spaces are part of the key name, so Unregister must build exactly
                // the same string.
                key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" + @"                    " + t.Name);
                // The default value holds the class GUID in braces and upper case, such as
                // "{B8FA9E43-38E6-4654-8A13-FF905AD22CE5}".
                key.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
                key.Close();
                // SHCNE_ASSOCCHANGED with null items makes the shell refresh, so it queries
                // overlay handlers again.
                ShellInterop.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch(Exception e) {
                // Failures, such as missing write access to HKLM, are passed to print and
                // swallowed, so registration never throws.
                ShellInterop.print("Register " + e.Message);
            }
        }

        [ComUnregisterFunction()]
        public static void Unregister(System.Type t)
        {
            try
            {
                // This removes the whole key whose name matches the one Register created.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" + @"                    " + t.Name);
                ShellInterop.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e)
            {
                ShellInterop.print("Unregister " + e.Message);
            }
        }

    }
}
