/*
 * Signs requests with the session's access key. buildSigntureHeader takes the server-corrected
 * time as an RFC 1123 date. It reduces the URL and the payload to a canonical resource: the
 * unescaped path plus the non-empty parameters sorted by name. It then computes an HMAC-SHA1 of
 * "VERB\nresource\ndate" using the access key secret. The results go into the x-date header and an
 * x-authorization header of the form "domain id:signature". Any change to the canonical form or
 * its ordering changes every signature.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using com.zalsalio.kabala.commons;
using commons;

namespace kabala.sdk
{
    public class KabalaSignture
    {

        /**
     *
     * @param method PUT GET POST DELETE
     * @param url
     * @param payload
     * @return
     */
        internal static Dictionary<String, String> buildSigntureHeader(String method, String url, Dictionary<String, Object> payload)
        {
            String accesskeyid = KabalaSession.getAccesskeyid();
            String accesskeysecret = KabalaSession.getAccesskeysecret();
            String accesskeydomain = KabalaSession.getAccesskeydomain();
            Dictionary<String, String> rets = new Dictionary<String, String>();
            //date 格林威治时间
            String date = KTimeTools.javaLongTime2GMT(KabalaSession.getAccesskeyOffsetUnixTime()).ToString("r");
            //represents the canonicalized request;
            String canonicalizedResource = getCanonicalizedResource(url, payload);

            String ret = hashSignture(method, date, canonicalizedResource, accesskeysecret);
            rets.Add("x-date", date);
            rets.Add("x-authorization", accesskeydomain + " " + accesskeyid + ":" + ret);
            return rets;
        }

        /**
         *
         * @param verb PUT,POST,DELETE,GET..
         * @param date
         * @param canonicalizedResource
         * @param accesskeysecret
         * @return
         */
        public static String hashSignture(String verb, String date, String canonicalizedResource, String accesskeysecret)
        {
            // The verb is upper-cased, so "post" and "POST" sign the same. The resulting string is
            // VERB, resource and date joined by newlines, in that order.
            String signstr = verb.ToUpper() + "\n" + canonicalizedResource + "\n" + date;
            HMACSHA1 myHMACSHA1 = new HMACSHA1(Encoding.UTF8.GetBytes(accesskeysecret));
            Byte[] hashdata = Encoding.UTF8.GetBytes(signstr);
            return Convert.ToBase64String(myHMACSHA1.ComputeHash(hashdata));

        }
        /// <summary>
        /// Returns the path and query, unescaped. A URL that fails to parse gives "", so the
        /// resource then consists of the parameters only.
        /// </summary>
        public static String parseURI(String url)
        {
            String ret = "";
            try
            {
                Uri uri = new Uri(url);
                ret = Uri.UnescapeDataString(uri.PathAndQuery);
            }
            catch (Exception e)
            {

            }

            return ret;

        }

        public static String getCanonicalizedResource(String url, Dictionary<String, Object> payload)
        {
            if (url == null || url.Length == 0)
            {
                return null;
            }

            String path = "";
            String query = null;
            String fullpath = parseURI(url);
            // A '?' at index 0 is not treated as a separator, so such a value is kept whole as the
            // path.
            if (fullpath.IndexOf('?') > 0)
            {
                path = fullpath.Substring(0, fullpath.IndexOf('?'));
                query = fullpath.Substring(fullpath.IndexOf('?') + 1);
            }
            else
            {

                path = fullpath;
            }
            String canonicalizedResource = path;
            Dictionary<String, String> parameter = new Dictionary<String, String>();
            List<String> parlst = new List<String>();
            //取得请求参数
            while (query != null && query.Length > 0)
            {
                String per = "";
                int idx = query.IndexOf('&');
                if (idx > 0)
                {
                    per = query.Substring(0, idx);
                    query = query.Substring(idx + 1);
                }
                else
                {
                    per = query;
                    query = "";
                }
                int idx2 = per.IndexOf('=');
                // Pairs without '=', with '=' at the start, or with an empty value are left out of
                // the resource.
                if (idx2 > 0)
                {
                    String k = per.Substring(0, idx2);
                    String v = per.Substring(idx2 + 1, per.Length - idx2 - 1);
                    if (!(v == null || v.Length == 0))
                    {
                        // A repeated key keeps its last value but is listed twice. For example,
                        // "a=1&a=2" yields "?a=2&a=2".
                        parameter[k] = Uri.UnescapeDataString(v);
                        parlst.Add(k);
                    }
                }
            }
            //payload

            if (payload != null && payload.Count > 0)
            {

                // Every value is cast to String, so a payload value of another type throws
                // InvalidCastException. Values are unescaped, so escaped fields such as dirpath
                // are signed in their plain form; null and empty values are skipped.
                foreach (String k in payload.Keys)
                {
                    Object oval = payload[k];
                    String v = "";
                    if (oval != null)
                    {
                        v = Uri.UnescapeDataString((String)oval);
                    }
                    if (!(v == null || v.Length == 0))
                    {
                        parameter[k] = v;
                        parlst.Add(k);
                    }
                }
            }

            //排序
            if (parlst.Count > 0)
            {
                // Sorted with the default string comparer, which is culture-sensitive. For
                // example, path "/api" with op=x and b=1 becomes "/api?b=1&op=x".
                parlst.Sort();
                for (int i = 0; i < parlst.Count; i++)
                {
                    if (i == 0)
                    {
                        canonicalizedResource += "?";
                    }
                    else
                    {
                        canonicalizedResource += "&";
                    }
                    canonicalizedResource += (parlst[i] + "=" + parameter[parlst[i]]);
                }
            }



            return canonicalizedResource;


        }

    }
}
