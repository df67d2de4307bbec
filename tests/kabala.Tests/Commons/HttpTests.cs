/*
 * Runs a small HttpListener on a free loopback port and drives KHttpClient against it. A GET and a
 * form POST are tested, and the echoed body shows how the form is encoded. A 404 is tested too:
 * reading it throws the text that a language file maps to that status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using com.zalsalio.kabala.commons;
using Xunit;

namespace kabala.Tests.Commons
{
    public class HttpTests : IDisposable
    {
        // Points the data and log folders at the temp folder before anything runs.
        private readonly string home = TestHome.Root;
        private readonly HttpListener listener = new HttpListener();
        private readonly string url;

        public HttpTests()
        {
            // Port 0 makes the system pick a free port. The probe is stopped so that HttpListener
            // can take that port under the prefix below.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // It is a background thread, so a GetContext that is still blocked does not keep the
            // test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // GET /hello answers "hello"; POST /echo answers "<method> <body>"; anything else is 404.
        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener in Dispose makes GetContext throw, which returns from this
                // loop and ends the thread.
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                // The whole body is read before answering, so the echo holds the full encoded
                // form.
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                string answer = path == "/hello" ? "hello" : path == "/echo" ? ctx.Request.HttpMethod + " " + body : "not here";
                ctx.Response.StatusCode = path == "/hello" || path == "/echo" ? 200 : 404;
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        [Fact]
        public void GetAndPostThroughKHttpClient()
        {
            Assert.Equal("hello", KHttpClient.doGet(url + "hello").getResponseString());

            var form = new Dictionary<string, object> { { "a", 1 }, { "b", "x" } };
            KHttpResponse posted = KHttpClient.doPost(url + "echo", form);
            Assert.Equal(200, posted.getStatusCode());
            Assert.Equal("POST a=1&b=x", posted.getResponseString());
        }

        [Fact]
        public void ErrorStatusThrowsItsLanguageText()
        {
            string basePath = TestHome.Dir("lang");
            Directory.CreateDirectory(basePath + "/language");
            // The C# literal writes a backslash followed by n into the file. The expected message
            // below shows the language loader turns it into a real line break.
            File.WriteAllText(basePath + "/language/zh-CN.lang", "# test texts\ne.404=找不到\\n资源\n", Encoding.UTF8);
            commons.KLanguage.initLanguage(basePath, "zh-CN");

            KHttpResponse missing = KHttpClient.doGet(url + "missing");
            Assert.Equal(404, missing.getStatusCode());
            // Reading the body of a 404 throws instead of returning it, and the message is the
            // e.404 text from the language file.
            Exception e = Assert.Throws<Exception>(() => missing.getResponseString());
            Assert.Equal("找不到\n资源", e.Message);
        }
    }
}
