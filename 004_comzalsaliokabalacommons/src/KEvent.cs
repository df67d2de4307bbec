using System;
using System.Threading;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>Publishes a tagged event; nothing subscribes today, so an event is logged.</summary>
    public class KEvent
    {
        public static void publish(string tag, string data, bool async)
        {
            if (async)
                ThreadPool.QueueUserWorkItem(s => KLogs.info("event " + tag, data));
            else
                KLogs.info("event " + tag, data);
        }
    }
}
