/*
 * Sends HTTP requests and returns either a status-and-text response, a size taken from the
 * Content-Length header, or an open download stream. Every request starts in getHttpWebRequest. It
 * applies the static prefix routing table and the Referer value, then the proxy, TLS and
 * connection settings from KParam, some of which it writes to the process-wide
 * ServicePointManager. getHttpResponse turns HTTP error replies into ordinary responses, so
 * callers can read 4xx and 5xx status codes. The upload, PUT and form methods read the body as
 * UTF-8 text, release every resource in their finally block, and rethrow any error they caught.
 * doDownload instead hands back a ClosableStream that the caller must dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using commons;

namespace com.zalsalio.kabala.commons
{
    //
    // 摘要:
    //     HTTP客户端工具类
    public class KHttpClient
    {
        /// <summary>
        /// Process-wide Referer for every later request; null or empty means no Referer header is
        /// set.
        /// </summary>
        private static string referer = "";
        /// <summary>
        /// Prefix routing table shared by all requests; null until initHttpRoute is called, and
        /// null or empty means URLs pass through unchanged.
        /// </summary>
        private static Dictionary<string, string> httpRoutes = null;

        //
        // 摘要:
        //     设置Referer
        //
        // 参数:
        //   endpoint:
        //     地址
        public static void SetHttpReferer(string endpoint)
        {
            // Takes effect only for requests built after this call, because getHttpWebRequest
            // reads the field each time it builds a request.
            KHttpClient.referer = endpoint;
        }

        //
        // 摘要:
        //     SSL 证书信息校验
        //
        // 返回结果:
        //     如果指定的证书有效时,返回true
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a server certificate only when the platform's own checks reported no error
            // of any kind, so a name mismatch or an untrusted chain fails the HTTPS request.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        //
        // 摘要:
        //     URL路由规则初始化
        //     类似于Nginx的反向代理转发功能
        //
        // 参数:
        //   httpRoutes:
        //     路由规则，键为原地址前缀，值为目标地址前缀
        public static void initHttpRoute(Dictionary<string, string> httpRoutes)
        {
            // Stores the caller's dictionary itself, so later changes the caller makes to it also
            // change routing.
            KHttpClient.httpRoutes = httpRoutes;
        }

        //
        // 摘要:
        //     根据前缀路由地址
        //
        // 参数:
        //   url:
        //     原地址
        private static string getUrlRoute(string url)
        {
            // Any failure during routing is printed to the console and the URL is returned as far
            // as it was rewritten.
            try
            {
                if (KHttpClient.httpRoutes == null || KHttpClient.httpRoutes.Count == 0)
                {
                    return url;
                }
                foreach (string httpRouteSrc in KHttpClient.httpRoutes.Keys)
                {
                    if (url.StartsWith(httpRouteSrc))
                    {
                        // Replace substitutes every occurrence of the source prefix in the URL,
                        // not only the one at its start.
                        url = url.Replace(httpRouteSrc, httpRoutes[httpRouteSrc]);
                    }
                }
                return url;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return url;
            }
        }

        //
        // 摘要:
        //     获取HttpWebRequest对象
        //     可通过编程或配置文件设置代理信息
        private static HttpWebRequest getHttpWebRequest(string url)
        {
            // Routing runs before the scheme check, so a rule that rewrites http to https also
            // gets the HTTPS settings below.
            string url0 = getUrlRoute(url);//对URL路由转换
            HttpWebRequest httpWebRequest = null;
            if (url0.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                // 安全策略
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                // The cast gives null if Create does not return an HttpWebRequest, and the
                // property set on the next line then throws.
                httpWebRequest = WebRequest.Create(url0) as HttpWebRequest;
                httpWebRequest.ProtocolVersion = HttpVersion.Version11;
                // SecurityProtocol is first narrowed to TLS 1.0 alone, so if the widening below
                // throws and is swallowed, TLS 1.0 is still usable.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
                try
                {
                    // Adds TLS 1.1 and 1.2 to the process-wide protocol set.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                }
                catch (Exception)
                {
                }
            }
            else
            {
                httpWebRequest = WebRequest.Create(url0) as HttpWebRequest;
            }
            // The proxy is used only when it is switched on and has a non-empty address; the
            // address must parse as an absolute URI or this throws.
            if (KParam.UseProxy && KParam.ProxyUrl.Length > 0)
            {
                WebProxy proxy = new WebProxy();
                proxy.Address = new System.Uri(KParam.ProxyUrl);
                proxy.Credentials = new NetworkCredential(KParam.ProxyUsername, KParam.ProxyPassword);
                // Default credentials are turned on for the request itself, while the proxy gets
                // the explicit user name and password from KParam.
                httpWebRequest.UseDefaultCredentials = true;
                httpWebRequest.Proxy = proxy;
            }
            if (KHttpClient.referer != null && KHttpClient.referer.Length > 0)
            {
                httpWebRequest.Referer = KHttpClient.referer;
            }
            // These ServicePointManager values are process-wide and are rewritten on every
            // request. The per-request ServicePoint values are set as well, because a ServicePoint
            // that already exists keeps its earlier limit.
            ServicePointManager.DefaultConnectionLimit = 500;
            System.Net.ServicePointManager.Expect100Continue = false;
            httpWebRequest.ServicePoint.Expect100Continue = false;
            httpWebRequest.ServicePoint.ConnectionLimit = 500;
            httpWebRequest.KeepAlive = true;
            // The user agent is set here, and getHttpRequest sets it again after adding the
            // caller's headers.
            httpWebRequest.UserAgent = KParam.USERAGENT_HTTP;
            return httpWebRequest;
        }

        //
        // 摘要:
        //     以http方式，multipart/form-data形式上传数据，上传成功后服务器返回结果的字符串
        //
        // 参数:
        //   url:
        //     请求服务器地址
        //   method:
        //     请求方式:POST PUT
        //   headers:
        //     请求头部信息
        //   httpmutliform:
        //     multipart/form-data形式的表单
        //   stream:
        //     数据流
        //   connTimeout:
        //     请求连接超时时间 单位：毫秒
        //   readTimeout:
        //     请求读取超时时间 单位：毫秒
        //
        // 返回结果:
        //     response
        public static KHttpResponse doUploadMutilform(string url, string method, Dictionary<string, string> headers
            , Dictionary<string, string> httpmutliform, Stream stream, int connTimeout, int readTimeout)
        {
            Stream writer = null;
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpresponse = null;
            Stream rstream = null;
            StreamReader sr = null;
            String result = "";
            int statusCode = 200;
            Exception ex = null;
            try
            {
                httpRequest = getHttpWebRequest(url);
                // A random suffix makes each upload's boundary unlikely to appear inside the file
                // bytes or form values.
                String boundary = "----kabaladriver" + KStringTools.randomId();
                byte[] byteBoundaryLine = System.Text.Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                // The closing delimiter starts with CRLF, which ends the file's raw bytes before
                // the final "--boundary--".
                byte[] byteBoundaryEnd = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                // Unlike getHttpRequest, Timeout here is the connect timeout alone rather than
                // connect plus read, and zero or negative values are not replaced by defaults.
                httpRequest.Timeout = connTimeout;
                httpRequest.ReadWriteTimeout = readTimeout;
                httpRequest.ContentType = "multipart/form-data; boundary=" + boundary;
                // With chunked sending and write buffering turned off, the body goes out as it is
                // written, so a large stream is never held whole in memory and no Content-Length
                // is needed.
                httpRequest.SendChunked = true;
                httpRequest.Method = method;
                httpRequest.ServicePoint.Expect100Continue = false;
                // AllowWriteStreamBuffering must be set before GetRequestStream is called below.
                httpRequest.AllowWriteStreamBuffering = false;
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> kv in headers)
                    {
                        httpRequest.Headers.Add(kv.Key, kv.Value);
                    }
                }
                // Headers and all other request properties must be set before this call, because
                // opening the request stream starts the request.
                writer = httpRequest.GetRequestStream();
                writer.Write(byteBoundaryLine, 0, byteBoundaryLine.Length);//表单标识
                //添加表单提交的其他内容
                if (httpmutliform != null && httpmutliform.Count > 0)
                {
                    // Each field part ends with the next boundary line, so after the last field
                    // the stream already stands at the start of the file part. For example, field
                    // k=v writes "Content-Disposition: form-data; name="k"", a blank line, "v",
                    // then "--boundary".
                    string stringKeyHeader = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n--" + boundary + "\r\n";
                    var query = httpmutliform.Keys.Select(key => string.Format(stringKeyHeader, key, httpmutliform[key]))
                                .Select(formitem => Encoding.UTF8.GetBytes(formitem));
                    foreach (byte[] b in query)
                    {
                        writer.Write(b, 0, b.Length);
                    }
                }
                //添加文件提交内容
                string httpItemHeaderTemplate = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n\r\n", "file", "file");
                // The file part always uses the field name and filename "file", and it has no
                // Content-Type of its own.
                byte[] httpItemHeaderBytes = Encoding.UTF8.GetBytes(httpItemHeaderTemplate);
                writer.Write(httpItemHeaderBytes, 0, httpItemHeaderBytes.Length);
                //写入文件字节
                byte[] buffer = new byte[32768];
                int byteread = 0;
                // Copies the caller's stream from its current position to its end in 32 KB chunks.
                // The method never rewinds or closes that stream.
                while ((byteread = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    writer.Write(buffer, 0, byteread);
                }
                //写入底部
                writer.Write(byteBoundaryEnd, 0, byteBoundaryEnd.Length);

                // The response is requested only after the closing boundary has been written,
                // which finishes the chunked body.
                httpresponse = getHttpResponse(httpRequest);
                // A null here means getHttpResponse logged a non-WebException failure.
                if (httpresponse != null)
                {
                    // This is also an error status such as 404 or 500, because getHttpResponse
                    // returns error replies instead of throwing.
                    statusCode = Convert.ToInt32(httpresponse.StatusCode);
                    rstream = httpresponse.GetResponseStream();
                    sr = new StreamReader(rstream, System.Text.Encoding.UTF8);
                    result = sr.ReadToEnd().Trim();
                }
                else
                {
                    // This exception is caught just below, stored and rethrown after cleanup.
                    throw new Exception("网络请求失败");
                }
            }
            catch (Exception e)
            {
                // The error is kept instead of thrown at once, so the finally block releases every
                // resource before it is rethrown.
                ex = e;
                KLogs.error(e);
            }
            finally
            {
                // Each release step has its own try, so a failure in one is logged and does not
                // skip the steps after it.
                try
                {
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpRequest != null)
                    {
                        // Aborting comes after the response body has been read in full, so it only
                        // frees the connection and cannot cut off the result.
                        httpRequest.Abort();
                        httpRequest = null;
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (rstream != null)
                    {
                        rstream.Close();
                        rstream.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpresponse != null)
                    {
                        httpresponse.Close();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            // The error is rethrown only after all cleanup has run; otherwise the status code and
            // trimmed text are returned.
            if (ex != null)
            {
                throw ex;
            }
            return new KHttpResponse(statusCode, result);
        }

        //
        // 摘要:
        //     以http方式，流形式上传数据，上传成功后服务器返回结果的字符串
        //     支持编码后上传
        //
        // 参数:
        //   url:
        //     请求服务器地址
        //   headers:
        //     请求头部信息
        //   stream:
        //     请求数据流 可为编码后的数据流
        //
        // 返回结果:
        //     response
        public static KHttpResponse doPutStream(string url, Dictionary<string, string> headers, Stream stream)
        {
            // Uses the KParam default timeouts, which go to the request without the
            // connect-plus-read sum that getHttpRequest applies.
            return KHttpClient.doPutStream(url, headers, stream, KParam.Http_ConnectionTimeout, KParam.Http_ReadTimeout);
        }

        //
        // 摘要:
        //     以http方式，流形式上传数据，上传成功后服务器返回结果的字符串
        //     支持编码后上传
        //
        // 参数:
        //   url:
        //     请求服务器地址
        //   headers:
        //     请求头部信息
        //   stream:
        //     请求数据流 可为编码后的数据流
        //   connTimeout:
        //     请求连接超时时间 单位：毫秒
        //   readTimeout:
        //     请求读取超时时间 单位：毫秒
        //
        // 返回结果:
        //     response
        public static KHttpResponse doPutStream(string url, Dictionary<string, string> headers, Stream stream, int connTimeout, int readTimeout)
        {
            Stream writer = null;
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpresponse = null;
            Stream rstream = null;
            StreamReader sr = null;
            String result = "";
            int statusCode = 200;
            Exception ex = null;
            try
            {
                // This PUT does not set a Content-Type, so only a type passed in headers is sent.
                httpRequest = KHttpClient.getHttpWebRequest(url);
                httpRequest.Method = "PUT";
                // The given values are applied as they stand; zero or negative values are not
                // replaced with defaults.
                httpRequest.Timeout = connTimeout;
                httpRequest.ReadWriteTimeout = readTimeout;
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> kv in headers)
                    {
                        httpRequest.Headers.Add(kv.Key, kv.Value);
                    }
                }
                writer = httpRequest.GetRequestStream();
                // The body is copied from the caller's current stream position in 4 KB chunks; the
                // caller keeps ownership of the stream.
                byte[] buffer = new byte[4096];
                int byteread = 0;
                while ((byteread = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    writer.Write(buffer, 0, byteread);
                }
                // The response is read only after the whole source stream has been written.
                httpresponse = KHttpClient.getHttpResponse(httpRequest);
                if (httpresponse != null)
                {
                    statusCode = Convert.ToInt32(httpresponse.StatusCode);
                    rstream = httpresponse.GetResponseStream();
                    sr = new StreamReader(rstream, System.Text.Encoding.UTF8);
                    result = sr.ReadToEnd().Trim();
                }
                else
                {
                    throw new Exception("网络请求失败");
                }
            }
            catch (Exception e)
            {
                ex = e;
                KLogs.error(e);
            }
            finally
            {
                try
                {
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (rstream != null)
                    {
                        rstream.Close();
                        rstream.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpresponse != null)
                    {
                        httpresponse.Close();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            if (ex != null)
            {
                throw ex;
            }
            return new KHttpResponse(statusCode, result);
        }

        //
        // 摘要:
        //     以http方式下载文件 流处理后记得释放掉
        //     此函数返回的是ClosableStream 此流释放时将关闭连接资源
        //
        // 参数:
        //   url:
        //     请求服务器地址
        //
        // 返回结果:
        //     下载数据流
        public static Stream doDownload(string url)
        {
            // Offset 0 means the download starts at the beginning, with no Range header.
            return doDownload(url, 0);
        }

        //
        // 摘要:
        //     以http方式下载文件 流处理后记得释放掉
        //     此函数返回的是ClosableStream 此流释放时将关闭连接资源
        //
        // 参数:
        //   url:
        //     请求服务器地址
        //   offset:
        //     下载起始点 默认0
        //
        // 返回结果:
        //     下载数据流
        public static Stream doDownload(string url, long offset)
        {
            Dictionary<string, string> reqHeaders = null;
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpresponse = null;
            try
            {
                // Both timeouts are 60 s, so getHttpRequest sets Timeout to 60000 + 60000 = 120000
                // ms and ReadWriteTimeout to 60000 ms.
                httpRequest = KHttpClient.getHttpRequest(url, "GET", "", reqHeaders, 60 * 1000, 60 * 1000);
                // For a positive offset a Range header starting at that byte is sent, so a
                // download of a 1000-byte file with offset 400 should get bytes 400 to 999.
                if (offset > 0)
                {
                    httpRequest.AddRange(offset);
                }
                httpresponse = KHttpClient.getHttpResponse(httpRequest);
                if (httpresponse != null)
                {
                    // Any status of 400 or more is an error here, while 2xx and 3xx replies, such
                    // as 206 for a range, are handed back as a stream.
                    if (Convert.ToInt32(httpresponse.StatusCode) >= 400)
                    {
                        throw new Exception("状态码非法");
                    }
                }
                else
                {
                    throw new Exception("远程请求失败");
                }
            }
            catch (Exception e)
            {
                // The exception is logged, the request is aborted, the response closed, and the
                // exception is then rethrown.
                KLogs.error(e);
                // On failure the request and response are released here, because on success they
                // must stay open for the returned stream.
                try
                {
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }
                }
                catch (Exception e1)
                {
                    KLogs.error(e1);
                }
                try
                {
                    if (httpresponse != null)
                    {
                        httpresponse.Close();
                    }
                }
                catch (Exception e2)
                {
                    KLogs.error(e2);
                }
                // The original exception is rethrown with its stack trace kept.
                throw;
            }
            // On success the request and response stay open; the caller closes them by disposing
            // the returned stream.
            return new ClosableStream(httpresponse, httpRequest);
        }

        //
        // 摘要:
        //     HTTP GET请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doGet(string url)
        {
            // Null parameters and headers mean a plain GET of the URL as given.
            return KHttpClient.doGet(url, null);
        }

        //
        // 摘要:
        //     HTTP GET请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams)
        {
            return KHttpClient.doGet(url, reqParams, null);
        }

        //
        // 摘要:
        //     HTTP GET请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //   reqHeaders:
        //     请求头部信息
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders)
        {
            // The -1 values make getHttpRequest use the KParam default timeouts.
            return KHttpClient.doGet(url, reqParams, reqHeaders, -1, -1);
        }

        //
        // 摘要:
        //     HTTP POST请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams)
        {
            return KHttpClient.doPost(url, reqParams, null);
        }

        //
        // 摘要:
        //     HTTP POST请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //   reqHeaders:
        //     请求头部信息
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders)
        {
            return KHttpClient.doPost(url, reqParams, reqHeaders, -1, -1);
        }

        //
        // 摘要:
        //     HTTP GET请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //   reqHeaders:
        //     请求头部信息
        //   connectTimeout:
        //     请求连接超时时间 单位：毫秒
        //   readTimeout:
        //     请求读取超时时间 单位：毫秒
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders
            , int connectTimeout, int readTimeout)
        {
            // The method is passed in lower case; doHttp compares it without regard to case when
            // it decides whether parameters go into the query string.
            return KHttpClient.doHttp(url, "get", "text/html;charset=utf-8", reqParams, reqHeaders, connectTimeout, readTimeout);
        }

        //
        // 摘要:
        //     HTTP POST请求
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   reqParams:
        //     请求参数
        //   reqHeaders:
        //     请求头部信息
        //   connectTimeout:
        //     请求连接超时时间 单位：毫秒
        //   readTimeout:
        //     请求读取超时时间 单位：毫秒
        //
        // 返回结果:
        //     响应数据
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders
            , int connectTimeout, int readTimeout)
        {
            // The lower-case "post" matches doHttp's case-sensitive check that sets Content-Length
            // to 0 when there are no parameters.
            return KHttpClient.doHttp(url, "post", "application/x-www-form-urlencoded;charset=utf-8", reqParams, reqHeaders, connectTimeout, readTimeout);
        }

        //
        // 摘要:
        //     获取http的headers
        //     以Content-Length，进行处理
        //     判断内容长度
        //
        // 参数:
        //   url:
        //     请求URL地址
        //
        // 返回结果:
        //     内容长度
        public static long doGetSize(string url)
        {
            // Zero timeouts are replaced by the KParam defaults in getHttpRequest.
            return KHttpClient.doGetSize(url, 0, 0);
        }

        //
        // 摘要:
        //     获取http的headers
        //     以Content-Length，进行处理
        //     判断内容长度
        //
        // 参数:
        //   url:
        //     请求URL地址
        //   connectTimeout:
        //     请求连接超时 单位：毫秒
        //   readTimeout:
        //     请求读取超时 单位：毫秒
        //
        // 返回结果:
        //     内容长度
        public static long doGetSize(string url, int connectTimeout, int readTimeout)
        {
            HttpWebRequest httpRequest = null;
            Stream writer = null;
            HttpWebResponse httpresponse = null;
            Stream rstream = null;
            StreamReader sr = null;
            long result = 0;
            Exception ex = null;
            try
            {
                // A full GET is sent, not a HEAD, and only its headers are read before the
                // response is closed.
                httpRequest = KHttpClient.getHttpRequest(url, "get", "", null, connectTimeout, readTimeout);
                httpresponse = KHttpClient.getHttpResponse(httpRequest);
                if (httpresponse != null)
                {
                    // Only status 200 yields a size; any other status, such as 206 or 404, returns
                    // 0 without an error.
                    if (Convert.ToInt32(httpresponse.StatusCode) == 200)
                    {
                        // The header value is converted by KStringTools.toLong.
                        result = KStringTools.toLong(httpresponse.GetResponseHeader("content-length"));
                    }
                }
                else
                {
                    throw new Exception("网络请求失败");
                }
            }
            catch (Exception e)
            {
                // Unlike the other methods, this error is not logged here and is only rethrown
                // after cleanup.
                ex = e;
            }
            finally
            {
                try
                {
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (rstream != null)
                    {
                        rstream.Close();
                        rstream.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpresponse != null)
                    {
                        httpresponse.Close();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
            // The error is rethrown only after all cleanup has run.
            if (ex != null)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Shared by doGet and doPost. When reqParams is null or empty no body is written at all.
        /// Otherwise the parameters go into the query string for GET and the request body for other methods.
        /// </summary>
        private static KHttpResponse doHttp(string url, string method, string contentType, Dictionary<string, object> reqParams
            , Dictionary<string, string> reqHeaders, int connectTimeout, int readTimeout)
        {
            HttpWebRequest httpRequest = null;
            Stream writer = null;
            HttpWebResponse httpresponse = null;
            Stream rstream = null;
            StreamReader sr = null;
            string result = "";
            int statusCode = 200;
            Exception ex = null;
            try
            {
                // The request built here is the one sent for every method, except a GET that has
                // parameters.
                httpRequest = KHttpClient.getHttpRequest(url, method, contentType, reqHeaders, connectTimeout, readTimeout);
                if (reqParams != null && reqParams.Count > 0)
                {
                    Dictionary<string, object>.KeyCollection keys = reqParams.Keys;
                    StringBuilder sbreqParams = new StringBuilder();
                    foreach (string name in keys)
                    {
                        if (sbreqParams.Length > 0)
                        {
                            sbreqParams.Append("&");
                        }
                        // Pairs are joined as name=value with "&" in dictionary order, using each
                        // value's ToString. For example, {a:1, b:"x"} gives "a=1&b=x".
                        sbreqParams.Append(name).Append("=").Append(reqParams[name]);
                    }
                    byte[] data = Encoding.UTF8.GetBytes(sbreqParams.ToString());
                    // The method name is compared here without regard to case.
                    if (method.Equals("get", StringComparison.OrdinalIgnoreCase))
                    {
                        httpRequest = KHttpClient.getHttpRequest(url + (url.Contains("?") ? "&" : "?") + sbreqParams.ToString(), method, contentType, reqHeaders, connectTimeout, readTimeout);
                    }
                    else
                    {
                        // For methods other than GET, the UTF-8 bytes of the same string form the
                        // body, under the content type the caller gave.
                        writer = httpRequest.GetRequestStream();
                        writer.Write(data, 0, data.Length);
                    }
                }
                // A POST without a body says so: Mono's request sends no length of its own, and a
                // server may refuse a POST without one (411 Length Required).
                else if (method == "post") httpRequest.ContentLength = 0;
                // Reached for both branches; for a GET with parameters the request sent is the
                // rebuilt one.
                httpresponse = KHttpClient.getHttpResponse(httpRequest);
                if (httpresponse != null)
                {
                    statusCode = Convert.ToInt32(httpresponse.StatusCode);
                    rstream = httpresponse.GetResponseStream();
                    sr = new StreamReader(rstream, System.Text.Encoding.UTF8);
                    result = sr.ReadToEnd().Trim();
                }
                else
                {
                    throw new Exception("网络请求失败");
                }
            }
            catch (Exception e)
            {
                // The error is stored without being logged and is rethrown after the finally block
                // has released everything.
                ex = e;
            }
            finally
            {
                try
                {
                    if (writer != null)
                    {
                        writer.Close();
                        writer.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                // Only the request held in httpRequest is aborted; for a GET with parameters that
                // is the rebuilt one.
                try
                {
                    if (httpRequest != null)
                    {
                        httpRequest.Abort();
                        httpRequest = null;
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (rstream != null)
                    {
                        rstream.Close();
                        rstream.Dispose();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
                try
                {
                    if (httpresponse != null)
                    {
                        httpresponse.Close();
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }

            }
            if (ex != null)
            {
                throw ex;
            }
            return new KHttpResponse(statusCode, result);
        }

        /// <summary>
        /// Builds a request through getHttpWebRequest, then sets the method, timeouts, content type
        /// and caller headers, ready for a body to be written or a response to be read.
        /// </summary>
        private static HttpWebRequest getHttpRequest(string url, string method, string contentType, Dictionary<string, string> reqHeaders
            , int connectTimeout, int readTimeout)
        {
            HttpWebRequest httpRequest = getHttpWebRequest(url);
            httpRequest.Method = method;
            // Zero or negative timeouts fall back to the KParam defaults.
            if (connectTimeout <= 0)
            {
                connectTimeout = KParam.Http_ConnectionTimeout;
            }
            if (readTimeout <= 0)
            {
                readTimeout = KParam.Http_ReadTimeout;
            }
            // The overall Timeout is the sum of both values. For example, connect 10000 ms and
            // read 30000 ms give Timeout 40000 ms and ReadWriteTimeout 30000 ms.
            httpRequest.Timeout = connectTimeout + readTimeout;
            httpRequest.ReadWriteTimeout = readTimeout;
            httpRequest.KeepAlive = true;
            httpRequest.UserAgent = KParam.USERAGENT_HTTP;
            httpRequest.ServicePoint.Expect100Continue = false;
            System.Net.ServicePointManager.Expect100Continue = false;
            //默认2可能会失败
            ServicePointManager.DefaultConnectionLimit = 500;
            // With Nagle's algorithm off, small writes on this connection are sent at once instead
            // of being held to join later data.
            httpRequest.ServicePoint.UseNagleAlgorithm = false;
            if (contentType != null && contentType.Length > 0)
            {
                httpRequest.ContentType = contentType;
            }
            // Headers are added through Headers.Add, so a name that HttpWebRequest sets only
            // through a property, such as Content-Type or User-Agent, makes this throw.
            if (reqHeaders != null && reqHeaders.Count > 0)
            {
                foreach (string name in reqHeaders.Keys)
                {
                    httpRequest.Headers.Add(name, reqHeaders[name]);
                }
            }
            httpRequest.UserAgent = KParam.USERAGENT_HTTP;
            return httpRequest;
        }

        /// <summary>
        /// Returns the response for success and for HTTP error statuses, throws when no response
        /// arrived at all, and returns null after logging any other failure.
        /// </summary>
        private static HttpWebResponse getHttpResponse(HttpWebRequest httpRequest)
        {
            HttpWebResponse httpresponse = null;
            try
            {
                // GetResponse sends the request and waits for the reply, so this call is bounded
                // by the request's Timeout.
                httpresponse = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException e)
            {
                // An HTTP error such as 404 or 500 still carries a response, which is returned so
                // the caller can read its status and body.
                httpresponse = (HttpWebResponse)e.Response;
                if (httpresponse == null)
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                // Any other failure is only logged here, and null is returned; callers treat null
                // as a failed request.
                KLogs.error(e);
            }
            return httpresponse;
        }
    }
}
