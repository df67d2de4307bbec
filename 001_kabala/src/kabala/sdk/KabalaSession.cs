/*
 * Holds the signed-in session as static state shared by every SDK call: the endpoint, the Session
 * object and the server clock offset. It also resolves "@spaceid/..." space paths to their space,
 * API address and display name. session(endpoint, Session) must run first. It stores both values,
 * measures the offset that getAccesskeyOffsetUnixTime adds for request signing, starts a
 * one-minute keep-alive timer, and points the user profile and the data-home environment variables
 * at the signed-in account. Every minute the keep-alive requests the nodes of the first space's
 * root. When that request fails with an access-refused or 401 error, it publishes a
 * "sessionExpire" event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using com.zalsalio.kabala.commons;
using commons;
using System.Timers;

namespace kabala.sdk
{
    public class KabalaSession
    {

        /// <summary>
        /// Empty until session(...) runs, so getBaseApi and the space API resolvers give relative
        /// addresses before login.
        /// </summary>
        private static String endpoint = "";
        /// <summary>
        /// Replaced by session(endpoint, object). Every getter reads whichever object is current at
        /// the time of the call.
        /// </summary>
        private static Session mysession = new Session();
        
        /// <summary>
        /// Server seconds minus local seconds; positive when the server clock is ahead. For
        /// example, server 5000 and local 4990 give 10.
        /// </summary>
        public static Int64 sessionOffsetsenonds = 0;
        /// <summary>
        /// Created once per process. Later calls to session(...) keep the existing timer and
        /// handler.
        /// </summary>
        static System.Timers.Timer sessionKeepliveTimer = null; //保持会话活性
        /// <summary>
        /// Elapsed handler; System.Timers.Timer raises it on a thread-pool thread. It keeps the
        /// session active and detects expiry through the exception the request throws.
        /// </summary>
        public static void sessionKeeplive(object source, ElapsedEventArgs e)
        {
            try
            {
                List<SessionSpace> ss = KabalaSession.listspaces();
                // A non-null but empty list makes ss[0] throw. The catch below then logs that as a
                // generic keep-alive failure.
                if (ss != null)
                {
                    List<String> spaces = new List<string>();
                    spaces.Add(ss[0].spaceroot);
                    string payloadpath = Newtonsoft.Json.JsonConvert.SerializeObject(spaces);
                    Dictionary<String, Object> payload = new Dictionary<string, object>();
                    payload.Add("op", "kgetnodes");
                    payload.Add("paths", KStringTools.escapHttpdata(payloadpath));
                    payload.Add("simplifynode", "true");
                    // Posts to the API of the space that owns the path, as resolved by
                    // parseSpaceApiOfSpath.
                    KHttpSignture.DoPost(parseSpaceApiOfSpath(spaces[0]), payload,true);
                }
            }catch(Exception ex){
                // Matches when ERR_ACCESS_REFUSED occurs after the first character of the message,
                // or when 401 occurs anywhere in it. Any other failure goes to the plain error
                // log.
                if (ex.Message.IndexOf("ERR_ACCESS_REFUSED")>0 || ex.Message.IndexOf("401")>=0)
                {
                    //访问拒绝
                    try
                    {
                        // Publishing is wrapped separately so that a failing subscriber cannot
                        // stop the expiry from being logged.
                        commons.KEvent.publish("sessionExpire", mysession.ToString(),false);
                    }catch(Exception ey){
                        KLogs.error(ey);
                    }
                    KLogs.error(ex, "身份以过期,请重新登陆.", mysession.accesskey.accesskeyid);
                }
                else
                {
                    KLogs.error(ex, "会话保持测试异常", mysession.ToString());
                }
               
            }
            
        }

        /// <summary>
        /// The order matters. The session is stored first because the profile setup below reads its
        /// user id, and the clock offset must exist before any signed request.
        /// </summary>
        public static void session(String sessionEndpoint,Session sessionObject)
        {
            endpoint = sessionEndpoint;
            mysession = sessionObject; 

            try
            {
                // A non-positive localtime is stamped with the current local Unix seconds.
                if (mysession.accesskey.localtime <= 0)
                {
                    mysession.accesskey.localtime = KTimeTools.GetUnixTimeSeconds();
                }

                // The queryserver reply carries serveTime in milliseconds, so it is divided by
                // 1000. For example, serveTime 5000500 gives 5000; with local 4990 the offset is
                // 10.
                String queryserverjson = KHttpSignture.DoGet(sessionEndpoint+ "/galvora/open?op=queryserver", null,false,1);
                Dictionary<String, Object> serverdata = ResponseJSON.toData<Dictionary<String, Object>>(queryserverjson);
                long serverUnixTimestamp = Convert.ToInt64(serverdata["serveTime"])/1000;
                long localUnixTimestamp = KTimeTools.GetUnixTimeSeconds();
                sessionOffsetsenonds = serverUnixTimestamp- localUnixTimestamp;
            }catch(Exception e){
                KLogs.error(e);
                // If the server cannot be reached, the offset falls back to the access key's
                // accesskeytime minus the local seconds.
                sessionOffsetsenonds = mysession.accesskey.accesskeytime - KTimeTools.GetUnixTimeSeconds();
            }

            if (sessionKeepliveTimer == null)
            {
                sessionKeepliveTimer = new System.Timers.Timer();
                sessionKeepliveTimer.Elapsed += new ElapsedEventHandler(KabalaSession.sessionKeeplive);
                sessionKeepliveTimer.Enabled = true;
                // 60,000 ms, so the keep-alive runs once a minute.
                sessionKeepliveTimer.Interval = 1*60 * 1000;
                

            }




            // The data folders sit in "datas" next to the executable, per user account. They are
            // exported as process environment variables so they point at this account's storage.
            KHttpClient.SetHttpReferer(endpoint);
            KUserProfile.SetRunDataHome(KCommonTools.getExeParentPath() + "/datas");
            KUserProfile.SetUserAccount(KabalaSession.getAccesskeyUserId());
            KUserProfile.NewThreadClearTempFiles();
            Environment.SetEnvironmentVariable("leveldb.data.home", KUserProfile.GetAccountLevelDbHome());
            Environment.SetEnvironmentVariable("sqlite.data.home", KUserProfile.GetAccountSQLiteHome());
            Environment.SetEnvironmentVariable("filedb.data.home", KUserProfile.GetAccountFileDbHome());
            

        }


        public static Session session()
        {
            return mysession;
        }

        /// <summary>
        /// Throws when there are no spaces. Otherwise it lists the first space's root, and any
        /// exception from listdir propagates to the caller.
        /// </summary>
        public static void testSession()
        {
            List<SessionSpace> sss = listspaces();
            if (sss==null || sss.Count==0)
            {
                throw new Exception("spaces is null");
            }
            KabalaSpace.listdir(sss[0].spaceroot, false, false,true);
            
        }

        /// <summary>
        /// Returns null when the session has no ext map or the key is absent.
        /// </summary>
        public static Object getAccessExt(String key)
        {
            Dictionary<String, Object> extmap = session().ext;
            if (extmap != null && extmap.ContainsKey(key))
            {
                return extmap[key];
            }
            return null;
        }




        public static String getEndpoint()
        {
            return endpoint;
        }

        public static String getAccesskeyid()
        {
            return mysession.accesskey.accesskeyid;
        }
        public static String getAccesskeyUserId()
        {
            return mysession.userid;

        }
        public static String getAccesskeyUserName()
        {
            return mysession.username;

        }

        public static Int64 getAccesskeyTime()
        {
            return mysession.accesskey.accesskeytime;
        }

        public static String getAccesskeydomain()
        {
            return mysession.accesskey.accessdomain;
        }

        public static String getAccesskeysecret()
        {
            return mysession.accesskey.accesskeysecret;
        }

        public static Int64 getAccesskeyExpiredTime()
        {
            return mysession.accesskey.expiredtime;
        }

        /**
         * 使用服务器偏移修正时间.
         * @return
         */
        public static Int64 getAccesskeyOffsetUnixTime()
        {
            // The offset in seconds is multiplied by 1000 to match the scale of GetUnixTime.
            // KabalaSignture turns this value into the request's x-date.
            return KTimeTools.GetUnixTime() + sessionOffsetsenonds * 1000;
        }
        /// <summary>
        /// Returns the session's own list, not a copy.
        /// </summary>
        public static List<SessionSpace> listspaces()
        {
            return mysession.spaces;
        }
       
        /**
         * 按空间标志过滤空间,标志小于等于0时返回全部
         * @param spaceflag
         * @return
         */
        public static List<SessionSpace> listspaces(KabalaSpaceflag spaceflag)
        {
            // A flag of zero or less returns every space. Otherwise a space is kept only when its
            // spaceflags contain all of the filter's bits. For example, with filter 6, "7" passes
            // (7&6=6) and "4" fails (4&6=4).
            List<SessionSpace> rets = new List<SessionSpace>();
            List<SessionSpace> ss = mysession.spaces;
            for (int i = 0; i < ss.Count; i++)
            {
                Int64 filter = Convert.ToInt64(spaceflag);
                if (spaceflag<=0 || (KStringTools.toLong(ss[i].spaceflags) & filter) == filter)
                {
                    rets.Add(ss[i]);
                }
            }
            return rets;
        }

        /**
        * 根据指定类型取的有效空间节点
        * @param spacetype
        * @return
        */
        public static SessionSpace parseSpaceOfSpaceType(String spacetype)
        {
             
            // Returns the first space whose type is exactly equal (ordinal), or null when none
            // matches.
            List<SessionSpace> ss = mysession.spaces;
            for (int i = 0; i < ss.Count; i++)
            {
                if (ss[i].spacetype== spacetype)
                {
                    return ss[i];
                }
            }
            return null;
        }

        /**
         * 解析出空间文件KabalaSpace
         *
         * @param spacepath
         * @return
         */
        public static SessionSpace parseSpaceOfSpath(String spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
           
            List<SessionSpace> ss = mysession.spaces;
            for (int i = 0; i < ss.Count; i++)
            {
                // The "/" requirement stops partial ids from matching. For space id "a1", "@a1"
                // and "@a1/x" match, but "@a12/x" does not.
                if (spacepath.StartsWith("@" + ss[i].spaceid + "/") || spacepath.Equals("@" + ss[i].spaceid))
                {
                    return ss[i];
                }
            }
            return null;
        }

        /**
         * 解析出空间节点的接口地址
         */
        public static String parseSpaceApiOfSpath(String spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            SessionSpace sessionSpace = parseSpaceOfSpath(spacepath);
            if (sessionSpace == null)
            {
                return "";
            }
            if (sessionSpace.spaceapi.StartsWith("http"))
            {
                return sessionSpace.spaceapi;
            }
            else
            {
                return endpoint + sessionSpace.spaceapi;
            }

        }

        public static String parseShowPathOfSpath(String spacepath)
        {
            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }
            SessionSpace sessionSpace = parseSpaceOfSpath(spacepath);
            if (sessionSpace == null)
            {
                return "";
            }
            String spacename = sessionSpace.spacename;

            // Replace substitutes every occurrence of the space root in the path, not only the
            // leading one.
            return spacepath.Replace(sessionSpace.spaceroot, spacename);

        }


        /// <summary>
        /// The inverse of parseShowPathOfSpath. The first space in list order whose name prefixes
        /// the path wins. If name "A" precedes "AB", a path under "AB" resolves to "A". Returns ""
        /// when no name matches.
        /// </summary>
        public static String parseSpathOfShowPath(String showpath)
        {
            if (showpath == null || showpath.Length == 0)
            {
                return null;
            }
            List<SessionSpace> ss = mysession.spaces;
            for (int i = 0; i < ss.Count; i++)
            {
                if (showpath.StartsWith(ss[i].spacename))
                {
                    return showpath.Replace(ss[i].spacename, ss[i].spaceroot);
                }
            }
            return "";
        }

        /**
      * 寻找空间的根目录spaceroot
      * @param space
      * @return
      */
        public static String findSpaceroot(String space)
        {
            List<SessionSpace> sss = listspaces();
            for (int i = 0; i < sss.Count; i++)
            {
                if (space.StartsWith( sss[i].spaceroot))
                {
                    return sss[i].spaceroot;
                }
            }
            return "";
        }

        /// <summary>
        /// Uses ext["baseapi"] when it is present and non-empty, otherwise the default base path. A
        /// value starting with "http" is used as an absolute address; anything else is appended to
        /// the endpoint.
        /// </summary>
        public static String getBaseApi()
        {
            String defBaseapi = "/galvora";
            String baseapi = defBaseapi;
            if (mysession.ext!=null && mysession.ext.ContainsKey("baseapi") && mysession.ext["baseapi"]!=null && mysession.ext["baseapi"].ToString().Length>0)
            {
                baseapi = mysession.ext["baseapi"].ToString();
                if (baseapi==null || baseapi.Length==0)
                {
                    baseapi = defBaseapi;
                }
            }
            if (baseapi.StartsWith("http"))
            {
                return baseapi;
            }
            return endpoint + baseapi;
        }


        /// <summary>
        /// Values of 8 characters or fewer give "". A 14-digit yyyyMMddHHmmss value is read as UTC
        /// and shifted by the session timezone in hours, which defaults to 8. For example, 23:30
        /// with timezone 8 becomes 07:30 on the next day.
        /// </summary>
        public static String formatShowTime(String timeval)
        {
            if (timeval == null || timeval.Length <= 8)
            {
                return "";
            }
            //yyyyMMddHHmmss
            String timezone = session().timezone;
            if (timezone == null || timezone.Length == 0)
            {
                timezone = "8";
            }

            try
            {
                DateTimeFormatInfo format = new DateTimeFormatInfo();
                format.ShortDatePattern = "yyyyMMddHHmmss";

                DateTime orgTime = DateTime.ParseExact(timeval, "yyyyMMddHHmmss", format);
                orgTime = DateTime.SpecifyKind(orgTime, DateTimeKind.Utc);
                DateTime currTime = orgTime.AddHours(double.Parse(timezone));
                return currTime.ToString("yyyy-MM-dd HH:mm");
            }
            catch (Exception e)
            {
            }
            // Used when the value is not in that format. A positive number is treated as a
            // millisecond-style long time and formatted; any other number returns the input string
            // unchanged.
            try
            {
                Int64 ltime = KStringTools.toLong(timeval);
                if (ltime > 0)
                {
                    return KTimeTools.formatDateTime(KTimeTools.javaLongTime2DateTime(ltime));
                }
                else
                {
                    return timeval;
                }

            }
            catch (Exception e)
            {
            }
            return "";

        }
        /// <summary>
        /// Sends the logout request and logs any failure instead of throwing. The static session
        /// and the keep-alive timer are left as they are.
        /// </summary>
        public  static void destory()
        {
            try
            {
                KHttpSignture.DoPost(endpoint+ "/klogout", null, true);
            }catch(Exception e){
                KLogs.error(e);
            }
            
        }



    }
}
