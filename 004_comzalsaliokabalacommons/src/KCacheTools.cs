/*
 * Keeps named in-memory caches built on System.Runtime.Caching, each with a default lifetime in
 * seconds. Static calls get, set, check and remove items by cache name and item key. A name must
 * be passed to registerCache before setMyCache can store into it. The default name is the
 * exception: its cache is created on first use from MemoryCache.Default, and the helpers at the
 * end forward to the named-cache methods with that fixed name. Null or empty names and keys are
 * ignored, or answered with null or false, rather than raising errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Instrumentation;
using System.Runtime.Caching;

namespace com.zalsalio.kabala.commons {
    public class KCacheTools {
        /// <summary>
        /// Maps a cache name to its cache instance; one shared map for every caller in the process.
        /// </summary>
        public static Dictionary<string, ObjectCache> caches = new Dictionary<string, ObjectCache>();

        /// <summary>
        /// Lifetime in seconds per cache name, used when setMyCache is called without a timeout; a
        /// name with no entry counts as 0.
        /// </summary>
        public static Dictionary<string, long> cacheTimeout = new Dictionary<string, long>();

        /// <summary>
        /// Name under which the default cache is kept in caches; getCacheLib resolves it even if it
        /// was never registered.
        /// </summary>
        private static string defaultCacheName = "default.cache.kabala";

        /// <summary>
        /// Registering an existing name keeps its cache and its items and only replaces the stored
        /// timeout; a new name gets its own MemoryCache. Remove comes before Add because Add throws
        /// on a duplicate key.
        /// </summary>
        public static void registerCache(string lib, long expireTimeout) {
            if(lib == null || lib.Length == 0) {
                return;
            }

            if(caches.ContainsKey(lib)) {
                cacheTimeout.Remove(lib);
                cacheTimeout.Add(lib, expireTimeout);
                return;
            }

            ObjectCache a = new MemoryCache(lib);
            caches.Add(lib, a);

            cacheTimeout.Remove(lib);
            cacheTimeout.Add(lib, expireTimeout);
        }

        /// <summary>
        /// Adds MemoryCache.Default under the default name on first call. If registerCache was
        /// called with the default name earlier, that MemoryCache is found here and used instead.
        /// </summary>
        private static ObjectCache getDefaultCache() {
            if(!caches.ContainsKey(defaultCacheName)) {
                ObjectCache a = MemoryCache.Default;
                caches.Add(defaultCacheName, a);
            }

            return caches[defaultCacheName];
        }

        /// <summary>
        /// Returns null for any name that is neither the default name nor registered, which callers
        /// treat as no such cache.
        /// </summary>
        private static ObjectCache getCacheLib(string lib) {
            if(lib == null || lib.Length == 0) {
                return null;
            }

            if(lib.Equals(defaultCacheName)) {
                return getDefaultCache();
            }

            if(caches.ContainsKey(lib)) {
                return caches[lib];
            }

            return null;
        }

        private static long getCacheTimeout(string lib) {
            if(lib == null || lib.Length == 0) {
                return 0;
            }

            if(cacheTimeout.ContainsKey(lib)) {
                return cacheTimeout[lib];
            }

            return 0;
        }

        /// <summary>
        /// Takes the registered timeout for the cache. An unregistered name yields 0, and the next
        /// overload then throws because no cache exists for it.
        /// </summary>
        public static void setMyCache(string lib, string key, object value) {
            long t = getCacheTimeout(lib);
            setMyCache(lib, key, value, t);
        }

        /// <summary>
        /// Expiration is absolute and counted from now, not sliding, so reading an item does not
        /// extend its life.
        /// </summary>
        public static void setMyCache(string lib, string key, object value, long expireTimeout) {
            if(lib == null || lib.Length == 0) {
                return;
            }

            if(key == null || key.Length == 0) {
                return;
            }

            ObjectCache ch = getCacheLib(lib);
            if(ch == null) {
                throw new Exception("no cache lib!");
            }

            CacheItemPolicy Policy = new CacheItemPolicy();
            Policy.AbsoluteExpiration = DateTime.Now.AddSeconds(0);

            // A positive timeout such as 30 expires the item 30 seconds after this call.
            if(expireTimeout > 0) {
                Policy = new CacheItemPolicy();
                Policy.AbsoluteExpiration = DateTime.Now.AddSeconds(expireTimeout);

                ch.Set(key, value, Policy);
                return;
            }

            // Zero or negative timeouts fall through to 60*60*24*365 = 31,536,000 seconds, about
            // one year.
            Policy = new CacheItemPolicy();
            Policy.AbsoluteExpiration = DateTime.Now.AddSeconds(60 * 60 * 24 * 365);
            ch.Set(key, value, Policy);
        }

        public static object getMyCache(string lib, string key) {
            if(lib == null || lib.Length == 0) {
                return null;
            }

            if(key == null || key.Length == 0) {
                return null;
            }

            // Unlike setMyCache, an unknown cache name is not an error here; it reads as a missing
            // item.
            ObjectCache ch = getCacheLib(lib);

            if(ch == null) {
                return null;
            }

            object value = ch.Get(key);
            return value;
        }

        public static List<string> getMyCacheKeys(string lib) {
            if(lib == null || lib.Length == 0) {
                return null;
            }

            ObjectCache ch = getCacheLib(lib);

            if(ch == null) {
                return null;
            }

            try {
                // ObjectCache enumerates as key/value pairs, and ToList takes a snapshot, so later
                // changes to the cache do not alter the returned list. Errors are logged and
                // reported as null.
                return ch.Select(keyValuePair => keyValuePair.Key).ToList();
            }
            catch(Exception e) {
                KLogs.error(e);
                return null;
            }
        }

        public static List<object> getMyCacheValues(string lib) {
            if(lib == null || lib.Length == 0) {
                return null;
            }

            ObjectCache ch = getCacheLib(lib);

            if(ch == null) {
                return null;
            }

            try {
                return ch.Select(keyValuePair => keyValuePair.Value).ToList();
            }
            catch(Exception e) {
                KLogs.error(e);
                return null;
            }
        }

        public static void removeMyCacheKeys(string lib) {
            if(lib == null || lib.Length == 0) {
                return;
            }

            // Items are removed from a copied key list, not while the cache itself is being
            // enumerated, so the loop never sees the cache change under it.
            List<string> keys = getMyCacheKeys(lib);

            if(keys != null && keys.Count > 0) {
                foreach(string key in keys) {
                    removeMyCache(lib, key);
                }
            }
        }

        public static bool containsMyCache(string lib, string key) {
            if(lib == null || lib.Length == 0) {
                return false;
            }

            if(key == null || key.Length == 0) {
                return false;
            }

            ObjectCache ch = getCacheLib(lib);
            if(ch == null) {
                return false;
            }

            return ch.Contains(key);
        }

        public static void removeMyCache(string lib, string key) {
            if(lib == null || lib.Length == 0) {
                return;
            }

            if(key == null || key.Length == 0) {
                return;
            }

            ObjectCache ch = getCacheLib(lib);

            if(ch == null) {
                return;
            }

            ch.Remove(key);
        }

        /// <summary>
        /// Stores in the default cache and uses the given seconds as they are. There is no one-year
        /// fallback as in setMyCache, so 0 sets the expiration to the current moment.
        /// </summary>
        public static void setCache(string key, object value, long expireSecondsTimeout) {
            if(key == null || key.Length == 0) {
                return;
            }

            ObjectCache ch = getCacheLib(defaultCacheName);
            if(ch == null) {
                throw new Exception("no cache lib!");
            }

            CacheItemPolicy Policy = new CacheItemPolicy();
            Policy.AbsoluteExpiration = DateTime.Now.AddSeconds(expireSecondsTimeout);

            ch.Set(key, value, Policy);
        }

        public static object getCache(string key) {
            if(key == null || key.Length == 0) {
                return null;
            }

            return getMyCache(defaultCacheName, key);
        }

        public static bool containsCache(string key) {
            if(key == null || key.Length == 0) {
                return false;
            }

            return containsMyCache(defaultCacheName, key);
        }

        public static void removeCache(string key) {
            if(key == null || key.Length == 0) {
                return;
            }

            removeMyCache(defaultCacheName, key);
        }
    }
}
