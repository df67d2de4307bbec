/*
 * Shell icon overlay handler. For each path Explorer passes, IsMemberOf asks a per-session
 * remoting service whether the path is waiting to upload, and returns 0 to show the overlay.
 * GetOverlayInfo writes the embedded icon to the temp folder and copies that file's path into the
 * shell's buffer. Register and Unregister add and remove the machine-wide registry key that makes
 * Explorer load the class.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;

namespace kwinwaiting
{
    /// <summary>
    /// Managed view of the shell's COM interface. PreserveSig makes each method return its HRESULT
    /// as an int instead of throwing, and the method order must match the native interface.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0c6c4200-c589-11d0-999a-00c04fd655e1")]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf(
            [MarshalAs(UnmanagedType.LPWStr)]
                                 string pwszPath,
                                 uint dwAttrib);
        [PreserveSig]
        int GetOverlayInfo(IntPtr pwszIconFile,
                                 int cchMax,
                             out int pIndex,
                             out uint pdwFlags);
        [PreserveSig]
        int GetPriority(out int pPriority);
    }

    /// <summary>
    /// Tells the shell which results GetOverlayInfo filled in.
    /// </summary>
    [Flags]
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,
        ISIOI_ICONINDEX = 0x00000002
    }

    [ComVisible(true),
    Guid("3F9A7D5E-2C4B-4D6E-9A63-B5F0A38A2E1F")]
    public class KWinWaiting : IShellIconOverlayIdentifier
    {
        #region IShellIconOverlayIdentifier Members

        /// <summary>
        /// Returns 0 to show the overlay and -1 to hide it. Every failure is logged and turned into
        /// -1, so nothing is thrown back into Explorer.
        /// </summary>
        public int IsMemberOf(string path, uint attributes)
        {
            int ret = -1;
            string ipcsign = "";
            try
            {
                int sid = Process.GetCurrentProcess().SessionId;
                ipcsign = "ipc://bratevio" + sid + "/iconServiceWaiting";
                // GetObject only builds a proxy. A missing server surfaces as an exception on the
                // waitupload call, which the catch maps to -1.
                bratevio.IconService iss = (bratevio.IconService)Activator.GetObject(typeof(bratevio.IconService), ipcsign);
                bool okret = iss.waitupload(path);
                if (okret)
                {
                    ret = 0;
                    ShellInterop.print("path=" + path + " ipc=" + ipcsign);
                }
                else
                {
                    ret = -1;
                    ShellInterop.print("path=" + path + " ipc=" + ipcsign);
                }
            }
            catch (Exception ex)
            {
                ret = -1;
                ShellInterop.print("IsMemberOf Exception=" + ex.Message + " ipc="+ ipcsign);
            }
            return ret;
        }

        private String GetIconFilePath()
        {
            // The cached icon is named after the class, so this resolves to KWinWaiting.ico in the
            // temp folder.
            var iconPath = Path.Combine(Path.GetTempPath(), GetType().Name + ".ico");
            // An existing file is reused as is, without checking its contents.
            if (!string.IsNullOrEmpty(iconPath) && File.Exists(iconPath))
            {
                return iconPath;
            }
            var localIcon = kwinwaiting.Properties.Resources.waiting;
            try
            {
                if (File.Exists(iconPath))
                {
                    File.Delete(iconPath);
                }
                // FileMode.Create truncates any old file. Flush(true) pushes the bytes to disk
                // before the path is handed to the shell.
                using (var stream = new FileStream(iconPath, FileMode.Create))
                {
                    localIcon.Save(stream);
                    stream.Flush(true);
                }
                return iconPath;
            }
            catch (Exception ex)
            {
                ShellInterop.print("An exception occured getting overlay info."
                             + ex.Message);
            }
            // A null path tells GetOverlayInfo to fail.
            return null;
        }

        public int GetOverlayInfo(IntPtr pwszIconFile,
                            int cchMax,
                            out int pIndex,
                            out uint pdwFlags)
        {

            pdwFlags = 0;
            pIndex = 0;
            // The default result is the generic failure HRESULT, kept if no icon path is
            // available.
            int ret = unchecked((int)0x80004005);
            String imgpath = GetIconFilePath();
            pdwFlags = 0;
            pIndex = 0;
            try
            {
                if (String.IsNullOrEmpty(imgpath))
                {
                    ShellInterop.print("icon path is null " + imgpath);
                    return ret;
                }
                // UTF-16 uses two bytes per character. The path is written only when its byte
                // count plus a two-byte terminator is below cchMax; a 40-character path (80 bytes)
                // is written only when cchMax exceeds 82. Otherwise nothing is written.
                byte[] unicodebytes = Encoding.Unicode.GetBytes(imgpath);
                if (unicodebytes.Length + 2 < cchMax)
                {
                    for (int i = 0; i < unicodebytes.Length; i++)
                    {
                        Marshal.WriteByte(pwszIconFile, i, unicodebytes[i]);
                    }
                    // These two zero bytes form the UTF-16 null terminator.
                    Marshal.WriteByte(pwszIconFile, unicodebytes.Length, 0x00);
                    Marshal.WriteByte(pwszIconFile, unicodebytes.Length + 1, 0x00);
                }
                // Only the icon-file flag is set, so the zero in pIndex is not offered as an icon
                // index.
                pdwFlags = (uint)ISIOI.ISIOI_ICONFILE;
                ret = 0;
            }
            catch (Exception ex)
            {
                ret = unchecked((int)0x80004005);
                ShellInterop.print("An exception occured getting overlay info."
                             + ex.Message);
            }
            return ret;
        }

        public int GetPriority(out int priority)
        {
            // Fixed priority that the shell uses to rank this handler against others claiming the
            // same file.
            priority = 10;
            return 0;
        }
        #endregion

        /// <summary>
        /// Runs when the assembly is registered for COM. The key's default value is the class GUID
        /// in braced upper-case form, "{3F9A7D5E-2C4B-4D6E-9A63-B5F0A38A2E1F}".
        /// </summary>
        [ComRegisterFunction()]
        public static void Register(Type t)
        {
            System.Windows.Forms.MessageBox.Show(@"reg SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\                    " + t.Name);
            try
            {
                // The run of spaces before the type name is part of the key name. Unregister must
                // build exactly the same string or it deletes nothing.
                RegistryKey rkey = Registry.LocalMachine.CreateSubKey
                                        (@"SOFTWARE\Microsoft\Windows\" +
                                         @"CurrentVersion\Explorer\" +
                                         @"ShellIconOverlayIdentifiers\                    " +
                                         t.Name);
                rkey.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
                rkey.Close();

                // Notifies the shell of a change so it can pick up the new registration.
                ShellInterop.SHChangeNotify(0x8000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                ShellInterop.print("Register " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the key Register created. Errors such as a missing key are only logged.
        /// </summary>
        [ComUnregisterFunction()]
        public static void Unregister(Type t)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree
                                        (@"SOFTWARE\Microsoft\Windows\" +
                                         @"CurrentVersion\Explorer\" +
                                         @"ShellIconOverlayIdentifiers\                    " +
                                         t.Name);

                ShellInterop.SHChangeNotify(0x8000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                ShellInterop.print("Unregister " + ex.Message);
            }
        }
    }
}
