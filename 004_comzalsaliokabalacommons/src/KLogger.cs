/*
 * Hands out named loggers, each appending to its own size-rolled UTF-8 file, built once per name
 * under a lock and then reused. The first call also sets up the shared log4net repository. kinfo
 * and kerror join a title and values into one line and drop any exception log4net throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using com.zalsalio.kabala.commons;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace commons
{
    /// <summary>
    /// One log4net logger per name, cached, writing &lt;env log4net.homedir&gt;/&lt;name&gt;.log
    /// (&lt;exe&gt;/logs when the variable is unset). The level comes from log4net.config beside the
    /// program when it exists. Never throws: a failure leaves the logger without a file.
    /// </summary>
    public class KLogger
    {
        /// <summary>
        /// Cache by name. The lock on it also covers the one-time repository setup, so two threads
        /// asking for a new name never add two appenders.
        /// </summary>
        private static readonly Dictionary<string, KLogger> loggers = new Dictionary<string, KLogger>();
        /// <summary>
        /// Set on the first getLogger call and shared by every logger after it.
        /// </summary>
        private static Hierarchy hierarchy;
        private readonly ILog log;

        private KLogger(ILog log)
        {
            this.log = log;
        }

        public static KLogger getLogger(string name)
        {
            lock (loggers)
            {
                KLogger logger;
                if (loggers.TryGetValue(name, out logger))
                    return logger;
                try
                {
                    // Root level All is set first so that a log4net.config, when present, can
                    // lower it; without that file every level is written.
                    if (hierarchy == null)
                    {
                        hierarchy = (Hierarchy)LogManager.GetRepository(typeof(KLogger).Assembly);
                        hierarchy.Root.Level = Level.All;
                        var config = new FileInfo(KCommonTools.getExeParentPath() + "/log4net.config");
                        if (config.Exists)
                            log4net.Config.XmlConfigurator.Configure(hierarchy, config);
                        hierarchy.Configured = true;
                    }
                    string home = Environment.GetEnvironmentVariable("log4net.homedir");
                    if (home == null || home.Length == 0)
                        home = KCommonTools.getExeParentPath() + "/logs";
                    var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                    layout.ActivateOptions();
                    // Rolls at 10MB and keeps 10 backups; MinimalLock holds the file only while a
                    // line is being written.
                    var appender = new RollingFileAppender
                    {
                        Name = name,
                        File = home + "/" + name + ".log",
                        AppendToFile = true,
                        Encoding = Encoding.UTF8,
                        RollingStyle = RollingFileAppender.RollingMode.Size,
                        MaximumFileSize = "10MB",
                        MaxSizeRollBackups = 10,
                        LockingModel = new FileAppender.MinimalLock(),
                        Layout = layout
                    };
                    appender.ActivateOptions();
                    var inner = (Logger)hierarchy.GetLogger(name);
                    // Additivity off keeps these events out of any root appenders that
                    // log4net.config may define, so each line lands only in its own file.
                    inner.Additivity = false;
                    inner.AddAppender(appender);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
                // Reached also after a failure, so the name is cached without an appender and the
                // setup is not retried for it.
                logger = new KLogger(LogManager.GetLogger(typeof(KLogger).Assembly, name));
                loggers[name] = logger;
                return logger;
            }
        }

        /// <summary>Logs to "applogs", as KLogs does.</summary>
        public static void info(string title, params object[] infos)
        {
            getLogger("applogs").kinfo(title, infos);
        }

        public void kinfo(string title, params object[] infos)
        {
            try
            {
                log.Info(join(title, infos));
            }
            catch (Exception)
            {
            }
        }

        public void kerror(Exception e, params object[] infos)
        {
            try
            {
                log.Error(join(null, infos), e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Example: title "sync" with infos {"a", null, 3} gives "sync | a | null | 3". kerror
        /// passes no title, so {"x", "y"} gives "x | y" with no leading separator.
        /// </summary>
        private static string join(string title, object[] infos)
        {
            var sb = new StringBuilder(title ?? "");
            if (infos != null)
            {
                foreach (var info in infos)
                {
                    if (sb.Length > 0) sb.Append(" | ");
                    sb.Append(info == null ? "null" : info.ToString());
                }
            }
            return sb.ToString();
        }
    }
}
