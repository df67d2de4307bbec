/*
 * Produce adds to an unbounded collection and returns at once. A background thread started by the
 * constructor takes the messages one by one and passes each to the consumer event.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// A queue with one consumer thread: produced messages are handed to the consumer in order.
    /// </summary>
    public class KAsyncMessage
    {
        public event Action<object> consumer;

        private readonly BlockingCollection<object> messages = new BlockingCollection<object>();

        public KAsyncMessage()
        {
            var t = new Thread(() =>
            {
                foreach (object message in messages.GetConsumingEnumerable())
                {
                    try
                    {
                        // With no subscriber the message is taken and dropped. An exception from a
                        // subscriber is logged, and the loop goes on with the next message.
                        consumer?.Invoke(message);
                    }
                    catch (Exception e)
                    {
                        KLogs.error(e, message);
                    }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Produce(object message)
        {
            messages.Add(message);
        }
    }
}
