/*
 * Gathers platform facts for the driver repair window and runs the driver control tool. The
 * processor architecture comes from two kernel32 calls: GetSystemInfo gives the view of the
 * running process and GetNativeSystemInfo gives the machine's, and both are mapped through
 * GetArchitecture. A separate reader takes the architecture from the machine field of a PE file
 * header instead. The WOW64 file redirection wrappers are used as a pair around file work in the
 * system folder, with the pointer filled by disable handed to revert. dokanctlInstall starts
 * dokanctl.exe twice in a fixed order and blocks until both runs have exited.
 */
using com.zalsalio.kabala.commons;

using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace kwindeamon
{
    internal static class InstallApis
    {
        /// <summary>
        /// 安装异常
        /// </summary>
        public class InstallException : Exception
        {
            public InstallException()
            {
            }

            public InstallException(String message)
                : base(message)
            {
            }
        }

        #region enum
        /// <summary>
        /// 系统架构
        /// </summary>
        public enum Architecture
        {
            /// <summary>
            /// 未知
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// 32位
            /// </summary>
            x86 = 1,
            /// <summary>
            /// 64位
            /// </summary>
            x64 = 2,
            arm64 = 3,
        }
        #endregion

        #region dll import
        /// <summary>
        /// The kernel32 calls fill this struct by memory position, so the layout is sequential and
        /// the field order and widths must stay exactly as they are. Reordering or resizing any
        /// field would shift every later value, including wProcessorArchitecture, which
        /// GetArchitecture reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public Int16 wProcessorArchitecture;
            public Int16 wReserved;
            public Int32 dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public Int32 dwNumberOfProcessors;
            public Int32 dwProcessorType;
            public Int32 dwAllocationGranularity;
            public Int16 wProcessorLevel;
            public Int16 wProcessorRevision;
        }
        /// <summary>
        /// GetSystemInfo reports the architecture the current process sees, so a 32-bit process
        /// under WOW64 gets the x86 code. GetNativeSystemInfo, imported next, reports the real
        /// machine.
        /// </summary>
        [DllImport("kernel32", PreserveSig = true)]
        private static extern void GetSystemInfo(ref InstallApis.SYSTEM_INFO lpSystemInfo);
        [DllImport("kernel32", PreserveSig = true)]
        private static extern void GetNativeSystemInfo(ref InstallApis.SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Both redirection imports are reached only through the public wrappers below, which turn
        /// a thrown call into a logged false result.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "Wow64DisableWow64FsRedirection")]
        private static extern bool Wow64DisableWow64FsRedirectionNative(ref IntPtr ptr);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "Wow64RevertWow64FsRedirection")]
        private static extern bool Wow64RevertWow64FsRedirectionNative(IntPtr ptr);
        // Off Windows kernel32 has no such entry (EntryPointNotFoundException): logged, there is no redirection there.
        public static bool Wow64DisableWow64FsRedirection(ref IntPtr ptr) { try { return Wow64DisableWow64FsRedirectionNative(ref ptr); } catch (Exception e) { KLogs.error(e); return false; } }
        /// <summary>
        /// Must be given the pointer that the matching Wow64DisableWow64FsRedirection call filled
        /// in, so the earlier redirection state is restored.
        /// </summary>
        public static bool Wow64RevertWow64FsRedirection(IntPtr ptr) { try { return Wow64RevertWow64FsRedirectionNative(ptr); } catch (Exception e) { KLogs.error(e); return false; } }

        [DllImport("Setupapi.dll", EntryPoint = "InstallHinfSection", CallingConvention = CallingConvention.StdCall)]
        private static extern void InstallHinfSection([In] IntPtr hwnd, [In] IntPtr ModuleHandle, [In, MarshalAs(UnmanagedType.LPWStr)] string CmdLineBuffer, Int32 nCmdShow);

        #endregion

        #region constant
        /// <summary>
        /// Values of wProcessorArchitecture.
        /// </summary>
        private const Int16 PROCESSOR_ARCHITECTURE_AMD64 = 9;
        private const Int16 PROCESSOR_ARCHITECTURE_INTEL = 0;
        private const Int16 PROCESSOR_ARCHITECTURE_ARM64 = 12;
        /// <summary>
        /// PE machine types.
        /// </summary>
        private const Int32 IMAGE_FILE_MACHINE_ARM64 = 0xAA64;
        private const Int32 IMAGE_FILE_MACHINE_I386 = 0x014C;
        private const Int32 IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        #endregion

        /// <summary>
        /// 获取运行时架构
        /// </summary>
        public static InstallApis.Architecture ProcessArchitecture
        {
            get
            {
                InstallApis.SYSTEM_INFO systemInfo = new InstallApis.SYSTEM_INFO();
                // kernel32 is missing off Windows (DllNotFoundException): the architecture is unknown there.
                try { GetSystemInfo(ref systemInfo); } catch (Exception e) { KLogs.error(e); return InstallApis.Architecture.Unknown; }
                // Only a failure of the native call is caught above. An architecture code that
                // GetArchitecture does not know still throws PlatformNotSupportedException out of
                // this getter.
                return InstallApis.GetArchitecture(ref systemInfo);
            }
        }

        /// <summary>
        /// 获取系统架构
        /// </summary>
        public static InstallApis.Architecture MachineArchitecture
        {
            get
            {
                InstallApis.SYSTEM_INFO systemInfo = new InstallApis.SYSTEM_INFO();
                // Unlike ProcessArchitecture, nothing is caught here, so errors from the import or
                // from GetArchitecture reach the caller.
                GetNativeSystemInfo(ref systemInfo);
                return InstallApis.GetArchitecture(ref systemInfo);
            }
        }

        /// <summary>
        /// 获取文件架构
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static InstallApis.Architecture ReadFileArchitecture(String filePath)
        {
            // Opens the file read-only and closes it when the stream overload returns or throws. A
            // missing or locked file throws from File.OpenRead.
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            using (FileStream stream = File.OpenRead(filePath))
                return ReadFileArchitecture(stream);
        }
        /// <summary>
        /// 获取文件架构
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static InstallApis.Architecture ReadFileArchitecture(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // A stream shorter than 64 bytes cannot hold the 4-byte offset read at position 60, so
            // it is reported as Unknown rather than read past its end.
            long length = stream.Length;
            InstallApis.Architecture architecture = InstallApis.Architecture.Unknown;
            if (length < 64L)
                return architecture;

            // The reader is not disposed, so the stream stays open and stays owned by the caller.
            // The stream must support seeking, because Position is set twice.
            BinaryReader binaryReader = new BinaryReader(stream);
            stream.Position = 60L;
            uint peOffset = binaryReader.ReadUInt32();
            // A stored offset of zero is replaced by 128 before the range check below.
            if (peOffset == 0U)
                peOffset = 128U;

            // At least 256 bytes must remain from the header offset to the end. For example, with
            // length 1000 an offset of 800 gives 800 > 744 and returns Unknown, while an offset of
            // 700 passes.
            if (peOffset > length - 256L)
                return architecture;

            stream.Position = peOffset;
            // The four bytes at the header offset must equal this fixed signature value. Any other
            // value returns Unknown without reading the machine field.
            if (binaryReader.ReadUInt32() != 17744U)
                return architecture;

            // The machine field directly follows the signature, so the reader is already
            // positioned on it. Any code outside the three machine constants maps to Unknown
            // instead of throwing.
            ushort machine = binaryReader.ReadUInt16();
            InstallApis.Architecture result;
            switch (machine)
            {
                case IMAGE_FILE_MACHINE_AMD64:
                    result = InstallApis.Architecture.x64;
                    break;
                case IMAGE_FILE_MACHINE_ARM64:
                    result = InstallApis.Architecture.arm64;
                    break;
                case IMAGE_FILE_MACHINE_I386:
                    result = InstallApis.Architecture.x86;
                    break;
                default:
                    result = InstallApis.Architecture.Unknown;
                    break;
            }
            return result;
        }

        /// <summary>
        /// 获取架构
        /// </summary>
        /// <returns></returns>
        private static InstallApis.Architecture GetArchitecture(ref InstallApis.SYSTEM_INFO si)
        {
            // Maps the wProcessorArchitecture field filled by a kernel32 call. Unlike the file
            // reader, an unknown code throws PlatformNotSupportedException rather than returning
            // Unknown.
            switch (si.wProcessorArchitecture)
            {
                case PROCESSOR_ARCHITECTURE_AMD64:
                    return InstallApis.Architecture.x64;
                case PROCESSOR_ARCHITECTURE_ARM64:
                    return InstallApis.Architecture.arm64;
                case PROCESSOR_ARCHITECTURE_INTEL:
                    return InstallApis.Architecture.x86;
                default:
                    throw new PlatformNotSupportedException();
            }
        }

        /// <summary>
        /// 获取系统名称
        /// </summary>
        /// <returns></returns>
        public static String GetSysetmName()
        {
            String ret = "";
            try
            {

                // Queries WMI and keeps only the first result, formatted as the Caption value
                // followed by the BuildNumber value in parentheses. When the query returns no
                // object, the empty string stays.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject queryObj in searcher.Get())
                {

                    ret = queryObj.Properties["Caption"].Value.ToString() + "(" + queryObj.Properties["BuildNumber"].Value.ToString() + ")";
                    break;
                }
                return ret;
            }
            catch (Exception e)
            {
                // Any failure, including a null property value, is logged and gives the empty
                // string, so the method always returns a string.
                KLogs.error(e);
                return "";
            }

        }

        /// <summary>
        /// windriver安装
        /// </summary>
        /// <param name="dokanRes"></param>
        /// <param name="removed"></param>
        public static void dokanctlInstall(string dokanRes, bool removed)
        {
            // Runs dokanctl.exe from dokanRes twice: first with the d argument, then with the n
            // argument. Each run uses /i when removed is false and /r when it is true. Each run is
            // awaited before the next starts, and its exit code is only logged, never checked. An
            // exception from Process.Start, such as a missing executable, propagates to the
            // caller, and if the first run throws, the second run is skipped.
            Process p = new Process();
            p.StartInfo.FileName = dokanRes + "/dokanctl.exe";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            if (!removed)
            {
                p.StartInfo.Arguments = "/i d";
            }
            else
            {
                p.StartInfo.Arguments = "/r d";
            }

            p.Start();
            p.WaitForExit();
            KLogs.info("install windriver(" + removed + ") /d exit " + p.ExitCode);
            p.Dispose();


            p = new Process();
            p.StartInfo.FileName = dokanRes + "/dokanctl.exe";
            // The second run is started through the shell, unlike the first, which is started
            // directly without a window.
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.CreateNoWindow = true;
            if (!removed)
            {
                p.StartInfo.Arguments = "/i n";
            }
            else
            {
                p.StartInfo.Arguments = "/r n";
            }

            p.Start();
            p.WaitForExit();
            KLogs.info("install windriver(" + removed + ") /n exit " + p.ExitCode);
            p.Dispose();

        }


    }
}
