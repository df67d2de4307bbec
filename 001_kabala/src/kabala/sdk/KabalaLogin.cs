/*
 * Logs a user in by posting the user id, password and MAC list to a server login address and
 * turning the JSON reply into a Session. login first tries the primary route. If that attempt
 * throws, it retries on a second route. If the primary reply carries a redirect, it posts the same
 * credentials again to that address. loginbyurl builds the form parameters shared by every
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using com.zalsalio.kabala.commons;

namespace kabala.sdk
{
    public class KabalaLogin
    {
        /**
         * endpoint(服务器地址加登录登录接口如: http://127.0.0.1:8881/galvora/open)
         * user
         * pass
         * logintype
         * macs
         * @return
         * @throws Exception
         */
        public static Session login(String endpoint, String userid, String passwd, String[] macs)
        {
            Dictionary<String , Object> response = null;
            String responseText = "";
            try
            {

                // An exception here is logged and leaves response null, which sends control to the
                // fallback route below.
                responseText = loginbyurl(endpoint + "/klogin", userid, passwd, macs);
                KLogs.info("login response received", endpoint);
                response = ResponseJSON.Json2Map(responseText);
            }
            catch (Exception e)
            {
                KLogs.error(e,endpoint,userid);
            }

            if (response == null)
            {
                responseText = loginbyurl(endpoint + "/web/open/loginpasswd", userid, passwd, macs);
                response = ResponseJSON.Json2Map(responseText);
            }
            else
            {

                Dictionary<String, Object> dataResponse = ResponseJSON.toData<Dictionary<String,  Object>>(responseText);
                // A relative redirect value is joined to endpoint, so "/sso" becomes endpoint +
                // "/sso"; a value starting with "http" is used as it is.
                if (dataResponse.ContainsKey("redirect"))
                {
                    String redirect = dataResponse["redirect"].ToString();

                    if (!redirect.StartsWith("http"))
                    {
                        redirect = endpoint + redirect;
                    }
                    responseText = loginbyurl(redirect, userid, passwd, macs);

                }


            }

 

            // Only the last reply text fetched (primary, fallback or redirected) is parsed into
            // the Session.
            return ResponseJSON.toData<Session>(responseText);
        }
        public static Session loginbypasswd(String serverBase, String userid, String passwd, String[] macs)
        {

            return login(serverBase, userid, passwd, macs);
        }
        public static String loginbyurl(String loginurl, String userid, String passwd, String[] macs)
        {
            string macstrs = "";

            // With no MACs, an empty string is sent; otherwise an escaped JSON array such as
            // ["aa"] is sent.
            if (macs != null && macs.Count() > 0)
            {
                macstrs = JsonConvert.SerializeObject(macs);
            }
             
            Dictionary<String, Object> parameter = new Dictionary<string, object>();
            parameter.Add("userid", Uri.EscapeDataString(userid));
            parameter.Add("password", Uri.EscapeDataString(passwd));
            parameter.Add("logintype", "windriver");
            parameter.Add("macs", Uri.EscapeDataString(macstrs));


            return KHttpSignture.DoPost(loginurl, parameter, false, 10 * 1000, 20 * 1000);

            
        }


    }
}
