/*
 * Sends GET and POST requests through KHttpClient, optionally adding a signature header built by
 * KabalaSignture.buildSigntureHeader, and turns each response into a string or an exception. A 200
 * returns the body, and a request slower than HttpLongTime is logged to the "netlogs" logger. A
 * 401 is logged and its body is returned instead of thrown, so callers must parse it. Any other
 * status is logged and thrown. A null or empty URL returns an empty string without a request. The
 * retrying DoGet wraps the three-argument DoGet, and the three-argument DoPost forwards to the
 * five-argument one.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;

namespace kabala.sdk
{
	/// <summary>
	/// Remote HTTP request class.
	/// This class will carry out request of signature 
	/// verification
	/// </summary>
	public class KHttpSignture
	{
        private static commons.KLogger GetLogger()
        {
            return commons.KLogger.getLogger("netlogs");
        }

		/// <summary>
		/// Calls the three-argument DoGet up to retry times and returns the first success at once.
		/// It waits 1000 ms after each failure, including the last one. With retry 3 and every call
		/// failing, there are three calls and three waits, then the last exception is thrown. A 401
		/// is not an exception, so it is never retried. With retry zero or less no request is made
		/// and an empty string is returned.
		/// </summary>
		public static String DoGet(String url, Dictionary<String, Object> payload, bool signture, int retry)
		{
            Exception exception = null;
			for (int i=0; i<retry; i ++){
                exception = null;
                try
                {
                    return DoGet(url, payload, signture);
                }
                catch(Exception e)
                {
                    exception = e;
                    try
                    {
                        // An exception during the pause is swallowed, so the loop still moves on
                        // to the next attempt.
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch(Exception)
                    {
                    }
                    continue;
                }
            }
            if (exception != null)
               throw exception;
            return "";
		}

		/// <summary>
		/// Performs one GET without retry. When requested, the signature header is built before the
		/// start time is taken, so signing does not count toward the slow-request check. Only
		/// errors raised after doGet returns pass through the catch below; an exception thrown by
		/// doGet itself reaches the caller without the KLogs entry.
		/// </summary>
		public static String DoGet(String url, Dictionary<String, Object> payload, bool signture)
		{
			if (url == null || url.Length == 0)
			{
				return "";
			}
			Dictionary<String, String> pHeader = null;

			if (signture)
			{
                pHeader = KabalaSignture.buildSigntureHeader("GET", url, payload);
			}
            long stime = KTimeTools.GetUnixTime();
			com.zalsalio.kabala.commons.KHttpResponse pHttpResponse = com.zalsalio.kabala.commons.KHttpClient.doGet(url, payload, pHeader);
            try
            {
                int statusCode = pHttpResponse.getStatusCode();
                if (statusCode != 200)
                {
                    // A 401 is logged and its body returned as a normal result, so the caller gets
                    // the server's error payload rather than an exception.
                    if (statusCode == 401)
                    {
                        String resp401 = pHttpResponse.getResponseString();
                        GetLogger().kinfo("GET 401 " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), resp401);
                        return resp401;
                    }
                    else
                    {
                        String respString = pHttpResponse.getResponseString();
                        GetLogger().kinfo("GET " + statusCode + " " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), respString);
                        // For other non-200 statuses the body is only logged, and the thrown
                        // message carries neither status nor body. The catch below logs the
                        // exception again through KLogs before rethrowing.
                        throw new Exception("Http error");
                    }
                }
                else
                {
                    String resp200 = pHttpResponse.getResponseString();
                    long etime = KTimeTools.GetUnixTime();
                    // The elapsed value is the difference of two KTimeTools.GetUnixTime readings
                    // in that method's units. The request is logged as slow only when this
                    // difference exceeds HttpLongTime.
                    if ((etime - stime) > KHttpSignture.HttpLongTime)
                    {
                        GetLogger().kinfo("GET REQUEST TIME " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), (etime - stime));
                    }
                    return resp200;
                }
            }
            catch(Exception e)
            {
                KLogs.error(e, url);
                throw e;
            }
		}

        /// <summary>
        /// Threshold for the slow-request log entries in all three request methods; it is static,
        /// so a change applies to every call.
        /// </summary>
        static long HttpLongTime = 1000;

        /// <summary>
        /// Same flow as the three-argument DoGet, but the connection and read timeouts are passed
        /// to KHttpClient.doGet. The exception for other statuses also includes the response body.
        /// </summary>
        internal static String DoGet(String url, Dictionary<String, Object> payload, bool signture, int connectionTimeout, int readTimeout)
        {
            if (url == null || url.Length == 0)
            {
                return "";
            }
            Dictionary<String, String> pHeader = null;

            if (signture)
            {
                pHeader = KabalaSignture.buildSigntureHeader("GET", url, payload);
            }
            long stime = KTimeTools.GetUnixTime();
            com.zalsalio.kabala.commons.KHttpResponse pHttpResponse = com.zalsalio.kabala.commons.KHttpClient.doGet(url, payload, pHeader, connectionTimeout, readTimeout);
            try
            {
                int statusCode = pHttpResponse.getStatusCode();
                if (statusCode != 200)
                {
                    if (statusCode == 401)
                    {
                        String resp401 = pHttpResponse.getResponseString();
                        GetLogger().kinfo("GET 401 " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), resp401);
                        return resp401;
                    }
                    else
                    {
                        String respString = pHttpResponse.getResponseString();
                        GetLogger().kinfo("HTTP " + statusCode + " " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), respString);
                        throw new Exception("HTTP ERROR : " + respString);
                    }
                }
                else
                {
                    String resp200 = pHttpResponse.getResponseString();
                    long etime = KTimeTools.GetUnixTime();
                    if ((etime - stime) > KHttpSignture.HttpLongTime)
                    {
                        GetLogger().kinfo("GET LONG TIME " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), (etime - stime));
                    }
                    return resp200;
                }
            }
            catch (Exception e)
            {
                KLogs.error(e, url);
                throw e;
            }
        }

		public static String DoPost(String url, Dictionary<String, Object> payload, bool signture)
		{
			// Passes -1 for both timeouts, leaving their handling to KHttpClient.doPost.
			return DoPost(url, payload, signture, -1, -1);
		}
		
		public static String DoPost(String url, Dictionary<String, Object> payload, bool signture, int connectionTimeout, int readTimeout)
		{
			if (url == null || url.Length == 0)
			{
				return "";
			}
			Dictionary<String, String> pHeader = null;

			if (signture)
			{
                pHeader = KabalaSignture.buildSigntureHeader("POST", url, payload);
			}
			
            long stime = KTimeTools.GetUnixTime();
            try{
			    // Unlike the GET methods, the request itself runs inside the try. A transport
			    // exception is therefore also logged, with the signature header and payload as
			    // JSON, before being rethrown.
			    com.zalsalio.kabala.commons.KHttpResponse pHttpResponse = com.zalsalio.kabala.commons.KHttpClient.doPost(url, payload, pHeader, connectionTimeout, readTimeout);
			    int statusCode = pHttpResponse.getStatusCode();

				if (statusCode != 200)
				{
					if(statusCode == 401)
					{
						String resp401 = pHttpResponse.getResponseString();
						GetLogger().kinfo("POST 401 " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), resp401);
						return resp401;
					}
					else{
						String respString = pHttpResponse.getResponseString();
						GetLogger().kinfo("POST " + statusCode + " " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), respString);
						throw new Exception("HTTP ERROR : " + respString);
					}
				}
                else
                {
                    String resp200 = pHttpResponse.getResponseString();
                    long etime = KTimeTools.GetUnixTime();
                    if ((etime - stime) > KHttpSignture.HttpLongTime)
                    {
                        GetLogger().kinfo("POST LONG TIME " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), (etime - stime));
                    }
                    return resp200;
                }
            }
            catch (Exception e)
            {
                KLogs.error(e,url, KJsonTools.ObjectToJson(pHeader), KJsonTools.ObjectToJson(payload));
                throw e;
            }
		}
	}

}
