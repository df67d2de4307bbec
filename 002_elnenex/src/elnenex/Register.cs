/*
 * Windows shell icon overlay handler, exposed to COM, that asks a per-session IPC remoting service
 * whether a path is uploaded and, if so, has Explorer draw an icon. Explorer calls IsMemberOf per
 * item, and GetOverlayInfo for the icon file. GetOverlayInfo writes the embedded icon to a temp
 * file once and reuses it later. Register and Unregister add or remove the HKLM key through which
 * Explorer finds the handler's CLSID.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Drawing;

namespace elnenex
{
    [ComImport]
    [Guid("0c6c4200-c589-11d0-999a-00c04fd655e1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, uint dwAttrib);

        [PreserveSig]
        int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags);

        [PreserveSig]
        int GetPriority(out int pPriority);
    }

    [Flags]
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,
        ISIOI_ICONINDEX = 0x00000002
    }

    [Guid("95185193-1E70-4808-96AB-218E90CFB578")]
    [ComVisible(true)]
    public class ElneNex : IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Returns 0 to put the overlay on this path. Any other result, including failures, means
        /// no overlay.
        /// </summary>
        public int IsMemberOf(string path, uint attributes)
        {
            // Declared outside the try so that the catch block can log the URL it tried.
            string ipcUrl = "";
            try
            {
                    int sessionID = Process.GetCurrentProcess().SessionId;
                   
                    ipcUrl = "ipc://bratevio" + sessionID + "/iconServiceUploaded";
                	// GetObject only builds a proxy. Connection errors, such as no server
                	// listening, surface on the uploaded call and land in the catch.
                	bratevio.IconService iconService = (bratevio.IconService)Activator.GetObject(typeof(bratevio.IconService), ipcUrl);
                    if (iconService.uploaded(path )  )
                    {
                        ShellInterop.print("IsMemberOf true=" + path  +  " ipc="+ ipcUrl);
                        return 0;
                    }
                   ShellInterop.print("IsMemberOf false=" + path + " ipc=" +ipcUrl);
            }
            catch ( Exception ex)
             {
                   ShellInterop.print("IsMemberOf Exception=" + ex.Message +  " ipc="+ ipcUrl);
             }
            return -1;
        }

        /// <summary>
        /// Returns the cached overlay icon path in the temp folder, named after the class
        /// (ElneNex.ico). It creates the file from the embedded resource when it is absent, and
        /// returns null if writing fails.
        /// </summary>
        private string GetIconFilePath()
        {
            
            string path = Path.Combine(Path.GetTempPath(), GetType().Name + ".ico");
            if ((!string.IsNullOrEmpty(path)) && (File.Exists(path)))
                return path;
            Icon icon = Properties.Resources.synced;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                using (FileStream fileStream = new FileStream(path, FileMode.Create))
                {
                    icon.Save(fileStream);
                    fileStream.Flush(true);
                }
                return path;
            }
            catch (Exception ex)
            {
                ShellInterop.print("GetIconFilePath Exception=" + ex.Message  );
                return null;
            }
        }

        /// <summary>
        /// Copies the icon path as UTF-16 into the shell-supplied buffer. It reports ISIOI_ICONFILE
        /// so that the shell loads that file with index 0.
        /// </summary>
        public int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags)
        {
            pdwFlags = 0;
            pIndex = 0;
            string iconFilepath = GetIconFilePath();
            pdwFlags = 0;
            pIndex =   0 ;
            try
            {
                if (string.IsNullOrEmpty(iconFilepath))
                {
                     ShellInterop.print("icon path is null "+ iconFilepath);
                    // 0x80004005 is the generic E_FAIL HRESULT.
                    return unchecked((int)0x80004005);
                }
                   byte[] pathbytes = Encoding.Unicode.GetBytes(iconFilepath);
                // Two extra bytes hold the wide null terminator. For example, a 30-character path
                // is 60 bytes, so it is written only when cchMax exceeds 62. Otherwise the buffer
                // stays untouched, but the method still returns 0.
                if ((pathbytes.Length) + 2 < cchMax)
                {
                    for (int i = 0; i < pathbytes.Length; i++)
                    {
                        Marshal.WriteByte(pwszIconFile, i, pathbytes[i]);
                    }
                    // Terminate the string.
                    Marshal.WriteByte(pwszIconFile, pathbytes.Length, 0);
                    Marshal.WriteByte(pwszIconFile, pathbytes.Length + 1, 0);
                }

                //If defined, contains the flag of the icon(contained by pIndex)
                pdwFlags = (uint)ISIOI.ISIOI_ICONFILE;

                return 0;//Without any error (like 0L on C++)
            }
            catch (Exception ex)
            {
                ShellInterop.print("An exception occured getting overlay info." + ex.Message);
                return unchecked((int)0x80004005);
            }
        }

        /// <summary>
        /// Reports a fixed priority of 20, which the shell uses when several overlays claim the
        /// same item.
        /// </summary>
        public int GetPriority(out int priority)
        {
            priority=20;
            return 0;
        }


        /// <summary>
        /// Runs during COM registration of the assembly and needs write access to HKLM.
        /// </summary>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            try
            {
                // The leading spaces are part of the key name and make it sort ahead of names
                // without them. Unregister must build the identical string.
                RegistryKey registrykey = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" +
                    "                    " + t.Name);
                // The default value must be the class GUID in braced, upper-case form so that
                // Explorer can instantiate this class.
                registrykey.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
                registrykey.Close();

                // Tells the shell that something changed, so Explorer picks up the new overlay
                // registration.
                ShellInterop.SHChangeNotify( 0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch(Exception ex)
            {
                ShellInterop.print("Register " + ex.Message  );
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            try
            {
                // Deletes the whole key, and any failure, such as the key being missing, is only
                // passed to the no-op print.
                Registry.LocalMachine.DeleteSubKeyTree(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\" +
                        "                    "  + t.Name);
                 ShellInterop.SHChangeNotify( 0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
            catch(Exception ex)
            {
                ShellInterop.print("Unregister " + ex.Message );
            }
        }
    }
}
