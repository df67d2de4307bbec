/*
 * Gives static info and error logging through one KLogger named "applogs", which is created on
 * first use. It also writes the current call stack, one frame per line, to the info log.
 */
using System;
using System.Diagnostics;
using commons;

namespace com.zalsalio.kabala.commons
{
    public class KLogs
    {
        private static KLogger mylogger;
        public static void printCallStack()
        {
            string mes = null;
            // The true argument asks for file information, so file names and line numbers appear
            // only when debug symbols are available.
            StackTrace st = new StackTrace(true); StackFrame[] sfs = st.GetFrames();
            for (int i = 0; i < sfs.Length; i++)
            { mes += "\r\n FileName=" + sfs[i].GetFileName() + " fullname=" + sfs[i].GetMethod().DeclaringType.FullName + " function=" + sfs[i].GetMethod().Name + " FileLineNumber=" + sfs[i].GetFileLineNumber(); }
            KLogs.info(mes);
        }

        private static KLogger GetLogger()
        {
            // The logger is created on the first call and reused after that.
            if (mylogger == null)
            {
                mylogger = KLogger.getLogger("applogs");
            }
            return mylogger;
        }

        public static void info(String title, params object[] info)
        {
            GetLogger().kinfo(title, info);
        }

        public static void error(Exception e, params object[] info)
        {
            GetLogger().kerror(e, info);
        }
    }
}
