/*
 * Holds process-wide static settings and state for the helper: URI prefixes, token and path
 * fields, upload and notification flags, and two loop switches. Every field is a mutable static,
 * so every class in the process shares one copy. Of these, Editor reads EditDaemon: the Daemon
 * timer started by Editor.broadcast disables itself once it is false, and Editor.Watch keeps the
 * process running until it becomes false.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk;
using kabala.sdk.bean;

namespace kwinhelper
{
    public class Constant
    {
        public static string Protocol = "khelper://op/";
        public static string MailProtocol = "khelper://mail/";
        public static string WebProtocol = "khelper://webserver/";
        public static string IEProtocol = "khelper://webie/";
        public static string KfsEditorProtocol = "khelper://kfseditor/";
        /// <summary>
        /// Static initializers run in declaration order, so KfsEditorProtocol is already set here,
        /// and this value is that prefix followed by "websocket".
        /// </summary>
        public static string WebSocketProtocol = KfsEditorProtocol + "websocket";
        /** GetLockNode 方式传入的 modifyToken **/
        public static String ModifyFilename = "";
        /** 限时下载时间,非0有效 **/
        public static int Timeout = 0;
        /** 空间路径 **/
        public static string SpacePath = "";
        /** openHandle方式传入的保存token **/
        public static string modifyToken = "";
        /** 修改助手信息 **/
        public static KabalaHelper helper = null;
        /** 修改助手回调 **/
        public static string callbackuri = "/zalsalio/api/web/api/kabalahelper";
        /** 要复制的目标Md5 **/
        public static string Md5 = "";
        /** 是否正在上传 **/
        public static bool isUploading = false;
        /** 是否已经上报过了 **/
        public static bool isRelased = false;
        /** 报错尝试上传 **/
        public static List<String[]> errorInfo = new List<String[]>();
        /** 同步通知标题 **/
        public static string title = "";
        /** 同步通知内容 **/
        public static string message = "";

        /** 恢复修改 - 检查编辑状态 **/
        public static  bool EditWatchRuning = true;
        /** 恢复修改 - 检查编辑状态 **/
        public static bool EditDaemon = true;
    }
}
