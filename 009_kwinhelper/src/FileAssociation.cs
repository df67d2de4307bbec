/*
 * Declares Win32 interop for looking up the program associated with a file type and for starting a
 * process, together with the enums and structures those calls take. GetFileExecutable wraps
 * AssocQueryString to return the executable path registered for an extension, and CreateProcess is
 * exposed together with the structures it fills.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace kwinhelper
{
    public class FileAssociation
    {

        #region Nested type: ASSOCF

        /// <summary>
        /// Bit flags for AssocQueryString that can be combined; Init_ByExeName and Open_ByExeName
        /// share the value 0x2.
        /// </summary>
        public enum AssocF
        {
            Init_NoRemapCLSID = 0x1,
            Init_ByExeName = 0x2,
            Open_ByExeName = 0x2,
            Init_DefaultToStar = 0x4,
            Init_DefaultToFolder = 0x8,
            NoUserSettings = 0x10,
            NoTruncate = 0x20,
            Verify = 0x40,
            RemapRunDll = 0x80,
            NoFixUps = 0x100,
            IgnoreBaseClass = 0x200
        }

        #endregion

        #region Nested type: ASSOCSTR

        /// <summary>
        /// Only Command is set explicitly; later members count up by one, so Executable is 2 and
        /// DDETopic is 10.
        /// </summary>
        public enum AssocStr
        {
            Command = 1,
            Executable,
            FriendlyDocName,
            FriendlyAppName,
            NoOpen,
            ShellNewValue,
            DDECommand,
            DDEIfExec,
            DDEApplication,
            DDETopic
        }

        #endregion
        [DllImport("Shlwapi.dll", SetLastError = true)]
        private static extern uint AssocQueryString(AssocF flags, AssocStr str, string pszAssoc, string pszExtra,
            [Out] StringBuilder pszOut, [In] [Out] ref uint pcchOut);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.StdCall)]
        public static extern bool CreateProcess(StringBuilder lpApplicationName,
                StringBuilder lpCommandLine, SECURITY_ATTRIBUTES lpProcessAttributes,
                     SECURITY_ATTRIBUTES lpThreadAttributes, bool bInheritHandles, int dwCreationFlags,
                     StringBuilder lpEnvironment, StringBuilder lpCurrentDirectory,
                     ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);
        /// <summary>
        /// 获取默认程序
        /// </summary>
        /// <param name="doctype">文件扩展名</param>
        /// <returns></returns>
        public static string GetFileExecutable(string doctype)
        {
            // Calls AssocQueryString twice. The first call passes a null buffer so that the
            // required length, in characters, is written into pcchOut; the second passes a
            // StringBuilder of that capacity. The result is whatever text the second call wrote
            // into the buffer.
            uint pcchOut = 0;
            AssocQueryString(AssocF.Verify, AssocStr.Executable, doctype, null, null, ref pcchOut);

            var pszOut = new StringBuilder((int)pcchOut);

            AssocQueryString(AssocF.Verify, AssocStr.Executable, doctype, null, pszOut, ref pcchOut);

            return pszOut.ToString();
        }
        /// <summary>
        /// Declared as a class, so it is marshaled by reference and null can be passed for the
        /// security attribute arguments of CreateProcess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public string lpSecurityDescriptor;
            public bool bInheritHandle;
        }


        /// <summary>
        /// Filled by CreateProcess with the handles and ids of the new process and its main thread;
        /// C# structs default to sequential layout, so no layout attribute is needed.
        /// </summary>
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
        /// <summary>
        /// Its Unicode CharSet matches the Unicode CreateProcess declaration, so the string fields
        /// are marshaled as wide strings; cb must hold the size of this structure before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct STARTUPINFO
        {
            public Int32 cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public Int32 dwX;
            public Int32 dwY;
            public Int32 dwXSize;
            public Int32 dwYSize;
            public Int32 dwXCountChars;
            public Int32 dwYCountChars;
            public Int32 dwFillAttribute;
            public Int32 dwFlags;
            public Int16 wShowWindow;
            public Int16 cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
    }
}
