/*
 * Pushes transfer progress, error counts and debug text from C# into the main window's page by
 * building JavaScript calls for KGlobal.mainWindow.invokeJS. Text arguments go through JsString so
 * they arrive as quoted string literals. Adding, moving and finishing a transfer hold one lock and
 * wait for the script to finish, so those updates reach the page one at a time; progress and
 * error-count updates neither lock nor wait. Every method catches its own errors, logs them and
 * returns normally.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using Newtonsoft.Json;

namespace bratevio
{
    class MainWindowInvoke
    {
        /// <summary>
        /// Held by AddTransfer, MoveToTransferring and FinishTransfer around their waiting script
        /// calls.
        /// </summary>
        private static Object TransferLock = new object();

        private static string JsString(string value)
        {
            // JsonConvert.ToString quotes and escapes the text, so a"b becomes "a\"b", and null
            // becomes an empty literal "".
            return JsonConvert.ToString(value ?? "");
        }

        /// <summary>
        /// 默认刷新函数
        /// </summary>
        public static void FreshTransCount()
        {
        }

        /// <summary>
        /// 刷新并完函数
        /// </summary>
        /// <param name="count"></param>
        public static void FreshTransConfiltCount(long count)
        {
        }

        /// <summary>
        /// 刷新错误函数
        /// </summary>
        /// <param name="count"></param>
        public static void FreshTransErrorCount(long count)
        {
            try
            {
                // Does nothing until the main window exists; the count is inserted as a bare
                // number.
                if (KGlobal.mainWindow != null)
                {
                    String fun = "freshTransErrorCount(" + count.ToString() + ")";
                    KGlobal.mainWindow.invokeJS(fun, false);
                }
            }
            catch (Exception e) {
                KLogs.error(e);
            }
        }
        

        /// <summary>
        /// 调试信息
        /// </summary>
        /// <param name="msg"></param>
        public static void CSharpCallback_Debug(string msg) 
        {
            try
            {
                if (KGlobal.mainWindow != null)
                {
                    String fun = "CSharpCallback_Debug(" + JsString(msg) + ")";
                    KGlobal.mainWindow.invokeJS(fun, false);
                }
            }
            catch (Exception e) { KLogs.error(e);
            }
        }

        /// <summary>
        /// 添加传输
        /// </summary>
        /// <param name="logid"></param>
        /// <param name="total"></param>
        /// <param name="local"></param>
        /// <param name="space"></param>
        /// <param name="type"></param>
        public static void AddTransfer(string logid, long total, string local,string space,String type)
        {
            lock (TransferLock)
            {
                try
                {
                    // The entry starts at 0 percent, with no speed and "0 KB" transferred, and
                    // with total given as formatted size text.
                    Dictionary<string, object> item = new Dictionary<string, object>();
                    item.Add("logid", logid);
                    item.Add("total", KStringTools.formatSize(total));
                    item.Add("local", local);
                    item.Add("space", space);
                    item.Add("type", type);
                    item.Add("percent", 0);
                    item.Add("speed", "");
                    item.Add("transfer", "0 KB");

                    string json = KJsonTools.Map2Json(item);

                    // The JSON text is quoted again, so the page receives it as one string
                    // argument rather than as an object.
                    string fun = "addTransfer(" + JsString(json) + ")";
                    KGlobal.mainWindow.invokeJS(fun, true);
                }
                catch (Exception e) { KLogs.error(e); }
            }
        }

        /// <summary>
        /// 移动到处理中
        /// </summary>
        /// <param name="logid"></param>
        public static void MoveToTransferring (string logid) 
        {
            lock (TransferLock)
            {
                try
                {

                    string fun = "moveToTransferring(" + JsString(logid) + ")";
                    KGlobal.mainWindow.invokeJS(fun, true);

                }
                catch (Exception e) { KLogs.error(e); }
            }
        }

        /// <summary>
        /// 刷新传输
        /// </summary>
        /// <param name="logid"></param>
        /// <param name="transfer"></param>
        /// <param name="percent"></param>
        /// <param name="speed"></param>
        public static void RefreshThransferData(string logid, long transfer, int percent, string speed)
        {
            try
            {
                //以前是 MB处理的，现在改成KB
                string transferStr = KStringTools.formatSize(transfer);

                // The arguments are logid, the formatted transferred size, the speed text and a
                // bare percent number, in that order.
                string paramString = JsString(logid);
                paramString += "," + JsString(transferStr);
                paramString += "," + JsString(speed);
                paramString += "," + percent;

                string fun = "refreshThransferData(" + paramString + ")";
                KGlobal.mainWindow.invokeJS(fun,false);
            }
            catch (Exception e) { KLogs.error(e); }
        }

        /// <summary>
        /// 完成传输
        /// </summary>
        /// <param name="logid"></param>
        internal static void FinishTransfer(string logid)
        {
            try
            {
                // A null or empty logid returns before the lock is taken, so nothing is sent to
                // the page.
                if (logid == null || logid.Length == 0)
                {
                    return;
                }

                lock (TransferLock)
                {
                    string logidToken = JsString(logid);

                    string fun = "finishTransfer(" + logidToken + ")";
                    KGlobal.mainWindow.invokeJS(fun, true);
                }
            }
            catch (Exception e) { KLogs.error(e); }
        }
    }
}
