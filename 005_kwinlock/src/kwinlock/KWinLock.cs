/*
 * Implements an Explorer icon overlay handler that puts a lock icon on paths the background
 * service reports as locked. The shell calls GetOverlayInfo for the icon file, GetPriority to rank
 * the overlay and IsMemberOf per path. IsMemberOf asks the service in the caller's session over
 * .NET remoting. The icon is written once to the temp folder and reused. Register and Unregister
 * add or remove the handler's machine-wide overlay key and tell the shell to refresh.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;

namespace kwinlock
{
    /// <summary>
    /// The method order and PreserveSig must match the shell's COM interface, because the shell
    /// calls through the vtable and reads each int as an HRESULT.
    /// </summary>
    [ComImport, Guid("0c6c4200-c589-11d0-999a-00c04fd655e1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)]string pwszPath, uint dwAttrib);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetPriority(out int pPriority);

    }

    [Flags]
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,
        ISIOI_ICONINDEX = 0x00000002,
    }

    /// <summary>
    /// Register writes this class GUID into the overlay key, so changing it detaches earlier
    /// registrations.
    /// </summary>
    [ComVisible(true), Guid("95185193-1E70-4808-96AB-218E90CFB574")]
    public class KWinLock: IShellIconOverlayIdentifier
    {
        /// <summary>
        /// returns 0 if selected file=match
        /// </summary>
        /// <param name="path"></param>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public int IsMemberOf(string path, uint attributes)
        {
            try
            {
                var sessionId = Process.GetCurrentProcess().SessionId;
                var url = "ipc://bratevio" + sessionId + "/iconServiceLock";
                Type serviceType = typeof(bratevio.IconService);
                // A new proxy is made on every call, and isLocked runs inside the service process.
                var service = (bratevio.IconService)Activator.GetObject(serviceType, url);
                // 0 is S_OK (draw the overlay) and 1 is S_FALSE; any failure, such as no service
                // listening, falls through to -1.
                return service.isLocked(path) ? 0: 1;
            }
            catch (Exception ex)
            {
                ShellInterop.print("IsMemberOf GalvoraLock=" + ex.Message);
            }
            return -1;
        }

        /// <summary>
        /// generate the icon that should be overlayed
        /// </summary>
        /// <returns></returns>
        private string GetIconFilePath()
        {
            // The name follows the type, giving KWinLock.ico in the temp folder; an existing file
            // is reused as is, so a changed resource shows only after that file is removed.
            string path = Path.Combine(Path.GetTempPath(), GetType().Name + ".ico");
            if (!String.IsNullOrEmpty(path) && File.Exists(path))
            {
                return path;
            }
            var icon = Properties.Resources._lock;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                using (var iconstream = new FileStream(path, FileMode.Create))
                {
                    icon.Save(iconstream);
                    // Flushing to disk before returning the path lets the shell read a complete
                    // file.
                    iconstream.Flush(true);
                }
                return path;
            }
            catch (Exception ex)
            {
                ShellInterop.print("GetIconFilePath Exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the icon file path, index, and flags.
        /// </summary>
        public int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            pdwFlags = 0;
            pIndex = 0;
            var filetooverlay = GetIconFilePath();

            pdwFlags = 0;
            pIndex = 0;

            try
            {
                if (String.IsNullOrEmpty(filetooverlay))
                {
                    ShellInterop.print("icon path is null " + filetooverlay);
                    return unchecked((int)0x80004005); // E_FAIL
                }

                byte[] bytes = System.Text.Encoding.Unicode.GetBytes(filetooverlay);
                // The UTF-16 path plus its two zero bytes is copied only when that byte count is
                // below cchMax; a 40-character path takes 82 bytes and needs cchMax above 82.
                if ((bytes.Length + 2) < cchMax)
                {
                    for (int i = 0; i < bytes.Length; ++i)
                    {
                        Marshal.WriteByte(pwszIconFile, i, bytes[i]);
                    }
                    Marshal.WriteByte(pwszIconFile, bytes.Length, 0);
                    Marshal.WriteByte(pwszIconFile, bytes.Length + 1, 0);
                }

                pdwFlags = (uint)ISIOI.ISIOI_ICONFILE;
                return 0; // S_OK
            }
            catch (Exception ex)
            {
                ShellInterop.print("An exception occured getting overlay info." + ex.Message);
                return unchecked((int)0x80004005); // E_FAIL
            }
        }

        public int GetPriority(out int priority)
        {
            priority = 9;  //0 is the highest possible priority, and 100 is the lowest possible priority.
            return 0; // S_OK
        }

        /// <summary>
        /// Registers the type of the t.
        /// </summary>
        /// <param name="t">The type to register.</param>
        [ComRegisterFunction()]
        public static void Register(Type t)
        {
            try
            {
                // Padding and type name form the key name, and Unregister must build the same
                // name; the default value is the GUID in braces, upper case.
                var m_key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\" +"                    " + t.Name);
                m_key.SetValue(String.Empty, t.GUID.ToString("B").ToUpper());
                m_key.Close();

                // Notify the shell about the icon overlay change.
                ShellInterop.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // Errors, such as lacking rights to write HKLM, are only passed to print, so
                // registration reports none.
                ShellInterop.print("Register " + ex.Message);
            }
        }

        /// <summary>
        /// Unregisters the specified type.
        /// </summary>
        /// <param name="t">The type to unregister.</param>
        [ComUnregisterFunction()]
        public static void Unregister(Type t)
        {
            try
            {
                // The event sent next, 0x08000000, is SHCNE_ASSOCCHANGED, which makes the shell
                // refresh its icons.
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\" + "                    " + t.Name);

                // Notify the shell about the icon overlay change.
                ShellInterop.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                ShellInterop.print("Unregister " + ex.Message);
            }
        }
    }
}
