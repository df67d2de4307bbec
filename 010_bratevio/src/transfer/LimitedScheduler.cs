/*
 * Tasks given to this scheduler go into one shared linked list. QueueTask starts a new thread-pool
 * worker only while fewer than maxConcurrency workers are alive. Each worker keeps taking the head
 * of the list until it finds the list empty, then ends. One lock on the list guards the list,
 * workers and running together. With maxConcurrency at zero or less, no worker ever starts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace bratevio.transfer
{
    /// <summary>
    /// Runs the tasks given to it on the thread pool, at most maxConcurrency at a time, in the
    /// order given; the others wait in its queue.
    /// </summary>
    public class LimitedScheduler : TaskScheduler
    {
        private readonly LinkedList<Task> tasks = new LinkedList<Task>();
        private readonly int maxConcurrency;
        /// <summary>
        /// Counts live pool work items, which is not the same as running tasks.
        /// </summary>
        private int workers = 0;
        /// <summary>
        /// Counts tasks taken off the list whose run has not yet returned.
        /// </summary>
        private int running = 0;

        public LimitedScheduler(int maxConcurrency)
        {
            this.maxConcurrency = maxConcurrency;
        }

        /// <summary>
        /// Tasks waiting plus tasks running.
        /// </summary>
        public int CurrentCount
        {
            get
            {
                lock (tasks)
                {
                    return tasks.Count + running;
                }
            }
        }

        public override int MaximumConcurrencyLevel
        {
            get { return maxConcurrency; }
        }

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.AddLast(task);
                // For example, with maxConcurrency 2 and three tasks queued at once, the first two
                // calls start workers and the third task waits until one of them loops back.
                if (workers < maxConcurrency)
                {
                    workers++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => work(), null);
                }
            }
        }

        private void work()
        {
            while (true)
            {
                Task task;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        // The count drops under the same lock as the empty check, so a task queued
                        // right after still sees a free slot and gets a worker.
                        workers--;
                        return;
                    }
                    task = tasks.First.Value;
                    tasks.RemoveFirst();
                    running++;
                }
                // Runs outside the lock, so queueing and the other workers are not held up while
                // the task runs.
                TryExecuteTask(task);
                lock (tasks)
                {
                    running--;
                }
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing inline execution keeps every task on this scheduler's own workers, so the
            // limit holds even when a caller waits on a task.
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks)
            {
                return tasks.ToArray();
            }
        }
    }
}
