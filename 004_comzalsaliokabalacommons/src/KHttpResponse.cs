/*
 * Holds the status code and trimmed text of a finished HTTP exchange, as returned by KHttpClient.
 * Asking for the text checks the status first: for a set of common client and server error codes
 * it throws an exception with a localized message instead of returning the text.
 */
using System;
using commons;

namespace com.zalsalio.kabala.commons
{
    //
    // 摘要:
    //     HTTP响应
    public class KHttpResponse
    {
        /// <summary>
        /// Defaults to 200, but the constructor always replaces it.
        /// </summary>
        private int _httpCode = 200;

        //
        // 摘要:
        //     响应字符串
        private string _responseText = "";

        //
        // 摘要:
        //     构造HTTP响应对象
        //
        // 参数:
        //   httpCode:
        //     HTTP状态码
        //   responseText:
        //     响应字符串
        public KHttpResponse(int httpCode, string responseText)
        {
            // The status and text are stored exactly as given; null text is allowed and is
            // returned as null.
            _httpCode = httpCode;
            _responseText = responseText;
        }

        //
        // 摘要:
        //     获取HTTP状态码
        public int getStatusCode()
        {
            return _httpCode;
        }

        //
        // 摘要:
        //     获取HTTP响应字符串
        //
        // 异常:
        //   T:System.Exception:
        //     状态码为错误码时抛出
        public string getResponseString()
        {
            try
            {
                int statusCode = getStatusCode();
                string e = "";
                // Only the codes listed below throw. Others, such as 3xx, 409 or 429, fall to
                // default and return the text. For example, 404 throws with the message found
                // under "e.404", while 409 returns _responseText.
                switch (statusCode)
                {
                    case 400:
                        e = KLanguage.getValue("e.400");
                        break;
                    case 401:
                        e = KLanguage.getValue("e.401");
                        break;
                    case 403:
                        e = KLanguage.getValue("e.403");
                        break;
                    case 404:
                        e = KLanguage.getValue("e.404");
                        break;
                    case 405:
                        e = KLanguage.getValue("e.405");
                        break;
                    case 408:
                        e = KLanguage.getValue("e.408");
                        break;
                    case 500:
                        e = KLanguage.getValue("e.500");
                        break;
                    case 501:
                        e = KLanguage.getValue("e.501");
                        break;
                    case 502:
                        e = KLanguage.getValue("e.502");
                        break;
                    case 503:
                        e = KLanguage.getValue("e.503");
                        break;
                    case 504:
                        e = KLanguage.getValue("e.504");
                        break;
                    case 505:
                        e = KLanguage.getValue("e.505");
                        break;
                    default:
                        break;
                }
                // If KLanguage gives null or an empty string for a code, no exception is thrown
                // and the text is returned.
                if (e != null && e.Length > 0)
                {
                    throw new Exception(e);
                }
                return _responseText;
            }
            catch (Exception e)
            {
                // The error is logged here and then rethrown to the caller.
                KLogs.error(e);
                throw e;
            }
        }
    }
}
