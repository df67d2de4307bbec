using System;
using System.Collections.Generic;
using System.Threading;
using com.zalsalio.kabala.commons;

namespace commons
{
    /// <summary>
    /// Named worker pools: each pool runs its queued jobs in order of arrival on a fixed number of
    /// background threads.
    /// </summary>
    public class KThreadPool
    {
        private class Pool
        {
            public readonly Queue<KJob> todo = new Queue<KJob>();
            // One count per queued job. Not Monitor.Wait: Mono's Environment.Exit hangs while two threads wait on one monitor.
            public readonly Semaphore queued = new Semaphore(0, int.MaxValue);
            public int doing;
        }

        private static readonly Dictionary<string, Pool> pools = new Dictionary<string, Pool>();

        /// <summary>Creates the pool with its threads; a pool that exists is left as it is.</summary>
        public static void create(string pool, int threads)
        {
            lock (pools)
            {
                if (pools.ContainsKey(pool)) return;
                var p = new Pool();
                pools[pool] = p;
                for (int i = 0; i < Math.Max(1, threads); i++)
                {
                    var t = new Thread(() => work(p));
                    t.IsBackground = true;
                    t.Name = pool + "_" + i;
                    t.Start();
                }
            }
        }

        public static void newJob(string pool, KJob job)
        {
            Pool p;
            lock (pools) pools.TryGetValue(pool, out p);
            if (p == null)
            {
                create(pool, 1);
                lock (pools) p = pools[pool];
            }
            lock (p)
            {
                p.todo.Enqueue(job);
                p.queued.Release();
            }
        }

        /// <summary>"todoCount" (queued) and "doingCount" (running); null for an unknown pool.</summary>
        public static Dictionary<string, int> stat(string pool)
        {
            Pool p;
            lock (pools) pools.TryGetValue(pool, out p);
            if (p == null) return null;
            lock (p)
            {
                return new Dictionary<string, int> { { "todoCount", p.todo.Count }, { "doingCount", p.doing } };
            }
        }

        private static void work(Pool p)
        {
            while (true)
            {
                KJob job;
                p.queued.WaitOne();
                lock (p)
                {
                    job = p.todo.Dequeue();
                    p.doing++;
                }
                try
                {
                    job.execute();
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                finally
                {
                    lock (p) p.doing--;
                }
            }
        }
    }
}
