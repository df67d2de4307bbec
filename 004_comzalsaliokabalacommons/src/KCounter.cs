using System.Collections.Concurrent;

namespace commons
{
    /// <summary>Named counters of how often a code path ran.</summary>
    public class KCounter
    {
        private static readonly ConcurrentDictionary<string, long> counts = new ConcurrentDictionary<string, long>();

        public static void add(string name)
        {
            counts.AddOrUpdate(name, 1, (k, v) => v + 1);
        }
    }
}
