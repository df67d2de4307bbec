/*
 * Wraps server operations as signed POST requests to the session's base API. Each method builds a
 * payload dictionary whose "op" entry names the operation and sends it through
 * KHttpSignture.DoPost, with KabalaSession.getBaseApi() as the address. The reply is unpacked with
 * ResponseJSON, and a null or empty reply gives null. KabalaSession must therefore be set up
 * before any call. The user list is also kept in KCacheTools, so getUidName can resolve names
 * without a request each time. queryServer is the exception: it takes an endpoint from the caller,
 * passes false as DoPost's last argument, and tries an http form of the address before an https
 * form.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using Newtonsoft.Json;

namespace kabala.sdk
{
    public class KabalaApis
    {
        /// <summary>
        /// Returns the cached user list and fetches it only on a cache miss. A failed fetch (null)
        /// is stored as an empty list, so name lookups find no users until the entry expires,
        /// instead of calling the server on every lookup.
        /// </summary>
        public static List<Uid> alluserdatas_cache()
        {
            if (KCacheTools.containsCache("galvora.alluserdatas"))
            {
                // The cast relies on this key only ever being set below, with a List<Uid>.
                return (List<Uid>)KCacheTools.getCache("galvora.alluserdatas");
            }

            List<Uid> datas= alluserdatas();
            if (datas == null)
            {
                datas = new List<Uid>();
            }

            // 180L is the lifetime argument KCacheTools takes. An empty list is cached the same
            // way as a full one.
            KCacheTools.setCache("galvora.alluserdatas", datas, 180L);
            return datas;
        }
        /// <summary>
        /// Uncached request for every user, with the user, org and role flags each sent as the
        /// string "true". Returns null when the reply is empty.
        /// </summary>
        public static List<Uid> alluserdatas() {
            Dictionary<String,Object> payload = new Dictionary<string, object>();
            payload.Add("op", "alluserdatas");
            payload.Add("hasuser", "true");
            payload.Add("hasorg", "true");
            payload.Add("hasrole", "true");
            String result =KHttpSignture.DoPost(KabalaSession.getBaseApi(),payload,true);
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<List<Uid>>(result);

        }

        /// <summary>
        /// Fetches one uid's record. Follows the same convention: null for an empty reply.
        /// </summary>
        public static Uid getUidData(string uid)
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "getuiddata");
            payload.Add("uid", uid);
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
           
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toData<Uid>(result);
        }

        /// <summary>
        /// Linear search of the cached list by exact uid. It returns "" when nothing matches, when
        /// a null uid argument never equals anything, or when any exception is thrown. Such an
        /// exception can come from the cache fetch or from an entry whose uid field is null, and it
        /// is swallowed by the empty catch.
        /// </summary>
        public static string getUidName(string uid)
        {
            try {
                List<Uid> allUsers = alluserdatas_cache();
                for (int i = 0; i < allUsers.Count; i++)
                {
                    Uid eUID = allUsers[i];
                    if (eUID.uid.Equals(uid))
                    {
                        return eUID.name;
                    }
                }
            }catch(Exception e){

            }
            return "";
        }

        /// <summary>
        /// Returns the reply's data part as a raw string, without parsing it into objects.
        /// </summary>
        public static string allusertrees()
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "allusertrees");
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
           
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(result);
        }

        public static string askonceloginurl()
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "askoncelogin");
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(result);
        }


        
        /// <summary>
        /// dirpath is percent-escaped before sending, while newname and filetype are sent as given.
        /// KabalaSignture.getCanonicalizedResource unescapes payload values, so the signature
        /// covers the unescaped path.
        /// </summary>
        public static String globalNewFile(String dirpath,String newname,String filetype)
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "globalnewfile");
            payload.Add("dirpath", Uri.EscapeDataString(dirpath));
            payload.Add("newname", newname);
            payload.Add("filetype", filetype);
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(result);
        }
        /// <summary>
        /// The paths are serialized to a JSON array string and then escaped. versionable is sent as
        /// bool.ToString() gives it ("True"/"False"). The reply is not read: the method returns
        /// true whenever DoPost returns, and an exception from DoPost propagates.
        /// </summary>
        public static bool globalFilecopy(String[] paths,String dirpath,bool versionable)
        {
            string torespaths = JsonConvert.SerializeObject(paths);
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "globalfilecopy");
            payload.Add("dirpath",  Uri.EscapeDataString(dirpath));
            payload.Add("paths", Uri.EscapeDataString(torespaths));
            payload.Add("versionable", versionable.ToString());
            KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            return true;
        }
        /**
       * 获得用户文件管理器URL
       */
        public static String getGalvoraExplorerUrl()
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "kabalaexplorer");
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(result);
        }
        /**
       * 获得用户浏览器URL
       */
        public static String getBrowserUrl()
        {
            Dictionary<String, Object> payload = new Dictionary<string, object>();
            payload.Add("op", "getbrowserurl");
            String result = KHttpSignture.DoPost(KabalaSession.getBaseApi(), payload, true);
            if (result == null || result.Length == 0)
            {
                return null;
            }
            return ResponseJSON.toDataString(result);
        }

        /// <summary>
        /// Probes a server before any session exists and returns the first reply's data parsed into
        /// a map. Returns null for an empty endpoint or when no candidate address answers with
        /// data.
        /// </summary>
        public static Dictionary<String, Object> queryServer(String endpoint)
        {
             
            if (endpoint==null || endpoint.Length==0)
            {
                return null;
            } 
            try
            {
                List<String> urls = new List<string>();
                if (!endpoint.StartsWith("http"))
                {
                    urls.Add("http://"+ endpoint);
                    urls.Add("https://"+ endpoint);
                }
                else
                {
                    string hostEndpoint = endpoint;
                    if (endpoint.StartsWith("http://"))
                    {
                        hostEndpoint = endpoint.Substring("http://".Length);
                    }
                    if (endpoint.StartsWith("https://"))
                    {
                        hostEndpoint = endpoint.Substring("https://".Length);
                    }
                    urls.Add("http://" + hostEndpoint);
                    urls.Add("https://" + hostEndpoint);
                }

                for (int i = 0; i < urls.Count; i++)
                {
                    try
                    {
                        Dictionary<String, Object> payload = new Dictionary<string, object>();
                        payload.Add("op", "queryserver");

                        String jsonString = KHttpSignture.DoPost(urls[i]+ "/galvora/open", payload, false);
                        if (jsonString==null || jsonString.Length==0)
                        {
                            continue;
                        }
                        String json = ResponseJSON.toDataString(jsonString);
                        if (json == null || json.Length == 0)
                        {
                            continue;
                        }
                        // The first candidate that returns non-empty data wins, which is why http
                        // is tried before https.
                        return KJsonTools.Json2Map(json);
                    }catch(Exception e){
                        KLogs.error(e);
                    }
                    
                }

            }catch(Exception e){
                KLogs.error(e);
            }
            return null;
        }
        
    }
}
