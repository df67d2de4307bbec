// Stands in for the product's cloud server: the HTTP side (HttpListener on 127.0.0.1), the request
// signature check, users, sign-in and sessions, queryserver, the base API (/galvora), the helper's
// session URL and token, the upgrade service, the web client page and static files.
// Start: mono kabalaserver.exe [port=8881] [datafolder=./serverdata] [--rsa]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace kabalaserver
{
    /// <summary>An error answered as the envelope {code, errtip}; status 409 with ERR_ACCESS_REFUSED when refused.</summary>
    internal class ApiError : Exception
    {
        public readonly int code;
        public readonly bool refused;
        public ApiError(int code, string msg, bool refused = false) : base(msg) { this.code = code; this.refused = refused; }
    }

    internal class UserRec { public string loginid, password, uid, name; }

    /// <summary>One request: its path, raw query, body pairs as sent and decoded parameters.</summary>
    internal class Call
    {
        public HttpListenerContext ctx;
        public string path;
        public string rawUrl;
        public List<KeyValuePair<string, string>> rawBody = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public SessionRec session;
        public string origin;
        public string S(string k) { string v; return p.TryGetValue(k, out v) ? v : ""; }
        public bool B(string k, bool def) { bool b; return bool.TryParse(S(k).Trim(), out b) ? b : def; }
        public long L(string k, long def) { long l; return long.TryParse(S(k).Trim(), out l) ? l : def; }
    }

    public partial class KabalaServer
    {
        public const string TeamSpace = "team";
        readonly string dataDir;
        readonly int port;
        readonly object gate = new object();
        HttpListener listener;
        Store store;
        RSACryptoServiceProvider rsa;
        Dictionary<string, string> conf;

        /// <summary>When on, queryserver hands out an RSA public key and login expects the password RSA-encrypted (setting rsa= in server.conf, or --rsa).</summary>
        public bool UseRsa { get; set; }
        public string Endpoint { get { return "http://127.0.0.1:" + port; } }
        public string DataDir { get { return dataDir; } }

        public KabalaServer(string dataDir, int port)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            this.port = port;
            Directory.CreateDirectory(this.dataDir);
            string cf = Path.Combine(this.dataDir, "server.conf");
            if (!File.Exists(cf))
            {
                File.WriteAllText(cf, "# settings of the stand-in cloud server\nrsa=false\ntimezone=8\nignoretypes=tmp\nshowkabalaexplorer=true\n");
            }
            conf = File.ReadAllLines(cf).Where(l => l.Contains("=") && !l.StartsWith("#"))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            UseRsa = Conf("rsa") == "true";
            string uf = Path.Combine(this.dataDir, "users.txt");
            if (!File.Exists(uf))
            {
                File.WriteAllText(uf, "# loginid:password:uid:name (users of the stand-in cloud server)\nadmin:admin123:u1:Admin\nuser2:user123:u2:User Two\n");
            }
        }

        string Conf(string k) { string v; return conf.TryGetValue(k, out v) ? v : ""; }

        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Start()
        {
            store = new Store(dataDir);
            lock (gate)
            {
                foreach (UserRec u in Users()) EnsureRoot(u.uid);
                EnsureRoot(TeamSpace);
                if (store.dirty) store.Save();
            }
            if (UseRsa) rsa = new RSACryptoServiceProvider(2048);
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                    }
                    catch (Exception) { }
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            int port = 8881;
            string dir = "./serverdata";
            bool withRsa = false;
            foreach (string a in args)
            {
                int n;
                if (a == "--rsa") withRsa = true;
                else if (int.TryParse(a, out n)) port = n;
                else dir = a;
            }
            KabalaServer srv = new KabalaServer(dir, port);
            if (withRsa) srv.UseRsa = true;
            srv.Start();
            Console.WriteLine("kabalaserver: " + srv.Endpoint + " data " + srv.dataDir + (srv.UseRsa ? " (rsa login)" : ""));
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            srv.Stop();
        }

        // ---------------------------------------------------------------- dispatch

        void Handle(HttpListenerContext ctx)
        {
            Call c = new Call { ctx = ctx, rawUrl = ctx.Request.RawUrl };
            try
            {
                int q = c.rawUrl.IndexOf('?');
                c.path = Uri.UnescapeDataString(q >= 0 ? c.rawUrl.Substring(0, q) : c.rawUrl);
                if (c.path.Length > 1) c.path = c.path.TrimEnd('/');
                c.origin = ctx.Request.Url.GetLeftPart(UriPartial.Authority);
                if (q >= 0) AddPairs(c, c.rawUrl.Substring(q + 1), false);
                string lp = c.path.ToLowerInvariant();

                // data transfer: plain URLs carrying their own ticket
                if (lp.StartsWith("/kabala/data/") || lp.StartsWith("/kabala/view/")) { Download(c, Tail(c.path)); return; }
                if (lp.StartsWith("/kabala/upload/")) { UploadPart(c); return; }
                if (lp.StartsWith("/kabala/kfs/")) { KfsEdit(c, Tail(c.path)); return; }
                if (lp.StartsWith("/kabalaupgrade/")) { SendFile(ctx, Path.Combine(dataDir, "upgrade", Path.GetFileName(Tail(c.path))), null, false); return; }
                if (lp.StartsWith("/kabalastatic/")) { SendFile(ctx, Path.Combine(dataDir, "static", Path.GetFileName(Tail(c.path))), null, false); return; }
                if (lp == "/main" || lp == "/main/index.html") { Page(c); return; }

                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    AddPairs(c, r.ReadToEnd(), true);
                }
                JToken data;
                lock (gate)
                {
                    try
                    {
                        data = Api(c, lp);
                    }
                    finally
                    {
                        if (store.dirty) store.Save();
                    }
                }
                Reply(ctx, 200, new JObject { ["code"] = 0, ["data"] = data ?? JValue.CreateNull(), ["errtip"] = "" });
            }
            catch (Exception e)
            {
                ReplyError(ctx, e);
            }
        }

        JToken Api(Call c, string lp)
        {
            switch (lp)
            {
                case "/galvora/open": return OpenApi(c);
                case "/klogin":
                case "/web/open/loginpasswd": return Login(c);
                case "/klogout":
                    Verify(c);
                    store.db.sessions.Remove(c.session.keyid);
                    store.dirty = true;
                    return null;
                case "/galvora": Verify(c); return BaseApi(c);
                case "/kabala":
                    Verify(c);
                    if (c.S("op") != "globalfilecopy") throw new ApiError(1, "unknown op " + c.S("op"));
                    return CopyOp(c, false);
                case "/kabala/space": Verify(c); return SpaceApi(c);
                case "/kabalaupgrade": return UpgradeApi(c);
            }
            if (lp.StartsWith("/kabala/share/")) return ShareApi(c, Tail(c.path));
            if (lp.StartsWith("/galvora/helper/session/")) return HelperSession(c, Tail(c.path));
            if (lp.StartsWith("/galvora/helper/token/")) { Verify(c); return HelperToken(c, Tail(c.path)); }
            throw new ApiError(404, "no such service " + c.path);
        }

        static string Tail(string path) { return path.Substring(path.LastIndexOf('/') + 1); }

        /// <summary>Form pairs split on '&' and the first '='; values percent-decoded, '+' left alone.</summary>
        static void AddPairs(Call c, string text, bool body)
        {
            foreach (string per in text.Split('&'))
            {
                int i = per.IndexOf('=');
                if (i <= 0) continue;
                string k = per.Substring(0, i), v = per.Substring(i + 1);
                if (body) c.rawBody.Add(new KeyValuePair<string, string>(k, v));
                c.p[k] = Uri.UnescapeDataString(v);
            }
        }

        static void Reply(HttpListenerContext ctx, int status, JToken body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json;charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        static void ReplyError(HttpListenerContext ctx, Exception e)
        {
            ApiError ae = e as ApiError;
            int code = ae != null ? ae.code : 1;
            string msg = ae != null && ae.refused ? "ERR_ACCESS_REFUSED " + e.Message : e.Message;
            int status = ae != null && ae.refused ? 409 : ae != null && ae.code == 404 ? 404 : 200;
            try { Reply(ctx, status, new JObject { ["code"] = code, ["data"] = JValue.CreateNull(), ["errtip"] = msg, ["message"] = msg }); }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------- signature

        /// <summary>
        /// Checks x-date / x-authorization as KabalaSignture builds them: "domain keyid:sign",
        /// sign = Base64(HMAC-SHA1(secret, METHOD + "\n" + canonical + "\n" + x-date)). x-date is the
        /// client's clock corrected by the server offset (server time), accepted within 15 minutes.
        /// </summary>
        void Verify(Call c)
        {
            string auth = c.ctx.Request.Headers["x-authorization"] ?? "";
            string date = c.ctx.Request.Headers["x-date"] ?? "";
            int sp = auth.IndexOf(' '), colon = auth.LastIndexOf(':');
            if (sp <= 0 || colon < sp) throw new ApiError(401, "no signature", true);
            string domain = auth.Substring(0, sp), keyid = auth.Substring(sp + 1, colon - sp - 1), sign = auth.Substring(colon + 1);
            SessionRec s;
            if (!store.db.sessions.TryGetValue(keyid, out s) || s.domain != domain) throw new ApiError(401, "unknown access key", true);
            if (s.expires < Store.Now() / 1000) throw new ApiError(401, "session expired", true);
            DateTime dt;
            if (!DateTime.TryParseExact(date, "r", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out dt) || Math.Abs((DateTime.UtcNow - dt).TotalMinutes) > 15)
                throw new ApiError(401, "bad x-date " + date, true);
            string canon = Canonical(c.rawUrl, c.rawBody);
            string signstr = c.ctx.Request.HttpMethod.ToUpperInvariant() + "\n" + canon + "\n" + date;
            string expect;
            using (HMACSHA1 h = new HMACSHA1(Encoding.UTF8.GetBytes(s.secret)))
            {
                expect = Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(signstr)));
            }
            if (expect != sign) throw new ApiError(401, "bad signature", true);
            c.session = s;
        }

        /// <summary>The canonical resource exactly as the client builds it (KabalaSignture.getCanonicalizedResource).</summary>
        static string Canonical(string rawUrl, List<KeyValuePair<string, string>> body)
        {
            string full = Uri.UnescapeDataString(rawUrl);
            string path = full, query = null;
            if (full.IndexOf('?') > 0)
            {
                path = full.Substring(0, full.IndexOf('?'));
                query = full.Substring(full.IndexOf('?') + 1);
            }
            Dictionary<string, string> par = new Dictionary<string, string>();
            List<string> keys = new List<string>();
            if (query != null)
            {
                foreach (string per in query.Split('&'))
                {
                    int i = per.IndexOf('=');
                    if (i <= 0) continue;
                    string v = per.Substring(i + 1);
                    if (v.Length > 0) { par[per.Substring(0, i)] = Uri.UnescapeDataString(v); keys.Add(per.Substring(0, i)); }
                }
            }
            foreach (KeyValuePair<string, string> kv in body)
            {
                string v = Uri.UnescapeDataString(kv.Value);
                if (v.Length > 0) { par[kv.Key] = v; keys.Add(kv.Key); }
            }
            keys.Sort();
            StringBuilder sb = new StringBuilder(path);
            for (int i = 0; i < keys.Count; i++) sb.Append(i == 0 ? "?" : "&").Append(keys[i]).Append('=').Append(par[keys[i]]);
            return sb.ToString();
        }

        // ---------------------------------------------------------------- users, login, sessions

        List<UserRec> Users()
        {
            return File.ReadAllLines(Path.Combine(dataDir, "users.txt"))
                .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ':' }, 4))
                .Where(f => f.Length == 4)
                .Select(f => new UserRec { loginid = f[0].Trim(), password = f[1], uid = f[2].Trim(), name = f[3].Trim() })
                .ToList();
        }

        UserRec User(string uid) { return Users().FirstOrDefault(u => u.uid == uid); }

        void EnsureRoot(string spaceid)
        {
            if (store.Get("@" + spaceid) == null) store.Add("@" + spaceid, false, "");
        }

        JToken OpenApi(Call c)
        {
            if (c.S("op") != "queryserver") throw new ApiError(1, "unknown op " + c.S("op"));
            JObject o = new JObject { ["serveTime"] = Store.Now(), ["servername"] = "kabalaserver" };
            if (UseRsa) o["rsakey"] = Convert.ToBase64String(PublicKeyDer(rsa.ExportParameters(false)));
            return o;
        }

        JToken Login(Call c)
        {
            UserRec u = Users().FirstOrDefault(x => x.loginid.Equals(c.S("userid"), StringComparison.OrdinalIgnoreCase));
            string pass = c.S("password");
            if (UseRsa)
            {
                try { pass = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(pass), false)); }
                catch (Exception) { pass = null; }
            }
            if (u == null || pass != u.password) throw new ApiError(1, "wrong user or password");
            EnsureRoot(u.uid);
            return SessionJson(NewSession(u.uid), u);
        }

        SessionRec NewSession(string uid)
        {
            long now = Store.Now() / 1000;
            foreach (string old in store.db.sessions.Values.Where(x => x.expires < now).Select(x => x.keyid).ToList()) store.db.sessions.Remove(old);
            SessionRec s = new SessionRec
            {
                keyid = Store.NewId().Substring(0, 20), secret = Store.NewId(), domain = "kabala",
                uid = uid, created = now, expires = now + 7 * 24 * 3600
            };
            store.db.sessions[s.keyid] = s;
            store.dirty = true;
            return s;
        }

        JObject SessionJson(SessionRec s, UserRec u)
        {
            JArray spaces = new JArray();
            foreach (string id in new[] { u.uid, TeamSpace })
            {
                spaces.Add(new JObject
                {
                    ["spaceid"] = id, ["spacename"] = SpaceName(id), ["spaceapi"] = "/kabala/space", ["spaceroot"] = "@" + id,
                    ["spacetype"] = id == TeamSpace ? "tenantdoc" : "userdoc", ["spaceflags"] = "15"
                });
            }
            return new JObject
            {
                ["userid"] = u.uid, ["username"] = u.name, ["tenantid"] = "t1", ["timezone"] = Conf("timezone"), ["baseapi"] = "/galvora",
                ["ext"] = new JObject { ["baseapi"] = "/galvora", ["ignoretypes"] = Conf("ignoretypes"), ["showkabalaexplorer"] = Conf("showkabalaexplorer") },
                ["accesskey"] = new JObject
                {
                    ["accesskeyid"] = s.keyid, ["accesskeysecret"] = s.secret, ["accessdomain"] = s.domain,
                    ["accesskeytime"] = s.created, ["expiredtime"] = s.expires, ["localtime"] = 0
                },
                ["spaces"] = spaces
            };
        }

        static string SpaceName(string id) { return id == TeamSpace ? "Team files" : "My files"; }

        /// <summary>Base64-able DER SubjectPublicKeyInfo of an RSA public key (what the client's login reads as rsakey).</summary>
        static byte[] PublicKeyDer(RSAParameters k)
        {
            byte[] rsaKey = Der(0x30, Der(0x02, Unsigned(k.Modulus)).Concat(Der(0x02, Unsigned(k.Exponent))).ToArray());
            byte[] algo = Der(0x30, new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 });
            byte[] bits = Der(0x03, new byte[] { 0 }.Concat(rsaKey).ToArray());
            return Der(0x30, algo.Concat(bits).ToArray());
        }
        static byte[] Unsigned(byte[] b) { return (b[0] & 0x80) != 0 ? new byte[] { 0 }.Concat(b).ToArray() : b; }
        static byte[] Der(byte tag, byte[] content)
        {
            List<byte> r = new List<byte> { tag };
            int n = content.Length;
            if (n < 0x80) r.Add((byte)n);
            else if (n < 0x100) { r.Add(0x81); r.Add((byte)n); }
            else { r.Add(0x82); r.Add((byte)(n >> 8)); r.Add((byte)n); }
            r.AddRange(content);
            return r.ToArray();
        }

        // ---------------------------------------------------------------- base API (/galvora)

        JToken BaseApi(Call c)
        {
            string uid = c.session.uid;
            switch (c.S("op"))
            {
                case "alluserdatas":
                    return new JArray(Users().Select(UidJson));
                case "getuiddata":
                    UserRec u = User(c.S("uid"));
                    if (u == null) throw new ApiError(1, "no such user " + c.S("uid"));
                    return UidJson(u);
                case "allusertrees":
                    // a string: the tenant with its users
                    return new JArray(new JObject { ["uid"] = "t1", ["name"] = "tenant", ["children"] = new JArray(Users().Select(UidJson)) }).ToString(Newtonsoft.Json.Formatting.None);
                case "globalnewfile":
                    return NewFile(c);
                case "globalfilecopy":
                    return CopyOp(c, true);
                case "kabalaexplorer":
                    return c.origin + "/main/index.html";
                case "getbrowserurl":
                    return "/main/index.html";
                case "askoncelogin":
                    return c.origin + "/main/index.html?once=" + NewTicket("once", uid, null, null, 300).id;
                case "askhelper":
                    // stand-in for the web client's helper start: a session URL for khelper://op/<base64(url)>
                    TicketRec t = NewTicket("helper", uid, null, null, 600);
                    t.op = c.S("helperop");
                    t.data = c.S("helperdata").Length > 0 ? c.S("helperdata") : "{}";
                    JToken.Parse(t.data);
                    return c.origin + "/galvora/helper/session/" + t.id;
            }
            throw new ApiError(1, "unknown op " + c.S("op"));
        }

        static JObject UidJson(UserRec u)
        {
            return new JObject { ["uid"] = u.uid, ["name"] = u.name, ["loginid"] = u.loginid, ["props"] = new JObject { ["phone"] = "", ["email"] = "" } };
        }

        internal TicketRec NewTicket(string kind, string uid, string path, string hash, long seconds)
        {
            long now = Store.Now();
            foreach (string old in store.db.tickets.Values.Where(x => x.expires < now).Select(x => x.id).ToList()) store.db.tickets.Remove(old);
            TicketRec t = new TicketRec { id = Store.NewId(), kind = kind, uid = uid, path = path, datahash = hash, expires = now + seconds * 1000 };
            store.db.tickets[t.id] = t;
            store.dirty = true;
            return t;
        }

        TicketRec Ticket(string id, string kind)
        {
            TicketRec t;
            if (!store.db.tickets.TryGetValue(id, out t) || t.kind != kind || t.expires < Store.Now()) throw new ApiError(404, "no such ticket");
            return t;
        }

        // ---------------------------------------------------------------- edit helper session and token

        JToken HelperSession(Call c, string id)
        {
            TicketRec t = Ticket(id, "helper");
            UserRec u = User(t.uid);
            SessionRec s;
            if (t.keyid == null || !store.db.sessions.TryGetValue(t.keyid, out s))
            {
                s = NewSession(t.uid);
                t.keyid = s.keyid;
            }
            JObject o = SessionJson(s, u);
            o["ctrlsrv"] = c.origin;
            o["tokensrv"] = "/galvora/helper/token/" + id;
            o["callback"] = "";
            return o;
        }

        JToken HelperToken(Call c, string id)
        {
            TicketRec t = Ticket(id, "helper");
            if (t.uid != c.session.uid) throw new ApiError(401, "not your helper ticket", true);
            JObject data = (JObject)JToken.Parse(t.data);
            if (t.op == "open" && data["spacepath"] != null && data["datadownload"] == null)
            {
                NodeRec n = Need(data["spacepath"].ToString(), c.session, true);
                data["datadownload"] = c.origin + "/kabala/data/" + NewTicket("down", t.uid, n.path, n.versions[0].datahash, 86400).id;
                data["datasize"] = n.versions[0].datasize.ToString();
                data["datahash"] = n.versions[0].datahash;
            }
            return new JObject { ["op"] = t.op, ["data"] = data };
        }

        // ---------------------------------------------------------------- upgrade service

        /// <summary>upgrade/&lt;appname&gt;.version holds "x.y.z" (add " force" for a forced one); upgrade/&lt;appname&gt;.exe is the package.</summary>
        JToken UpgradeApi(Call c)
        {
            string app = Path.GetFileName(c.S("appname"));
            string vf = Path.Combine(dataDir, "upgrade", app + ".version"), pkg = Path.Combine(dataDir, "upgrade", app + ".exe");
            switch (c.S("op"))
            {
                case "checkupgrade":
                    if (!File.Exists(vf) || !File.Exists(pkg)) return 0;
                    string[] f = File.ReadAllText(vf).Trim().Split(' ');
                    Version have, offer;
                    if (!Version.TryParse(c.S("clientversion"), out have) || !Version.TryParse(f[0], out offer) || offer <= have) return 0;
                    return f.Length > 1 && f[1] == "force" ? 2 : 1;
                case "getupgradepackagedownloadurl":
                    if (!File.Exists(pkg)) throw new ApiError(1, "no package for " + app);
                    return c.origin + "/kabalaupgrade/" + app + ".exe";
            }
            throw new ApiError(1, "unknown op " + c.S("op"));
        }

        // ---------------------------------------------------------------- web client page

        void Page(Call c)
        {
            string who = "";
            string once = c.S("once");
            if (once.Length > 0)
            {
                lock (gate)
                {
                    try
                    {
                        TicketRec t = Ticket(once, "once");
                        store.db.tickets.Remove(once);
                        store.dirty = true;
                        who = WebUtility.HtmlEncode(User(t.uid).name);
                    }
                    finally { if (store.dirty) store.Save(); }
                }
            }
            string html = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Kabala</title></head><body>\n"
                + "<h3 id=\"who\">" + who + "</h3><ul id=\"spaces\"></ul>\n<script>\n"
                + "try { var s = JSON.parse(webclient.session()); document.getElementById('who').textContent = s.username;\n"
                + "  (s.spaces || []).forEach(function (sp) { var li = document.createElement('li'); li.textContent = sp.spacename; document.getElementById('spaces').appendChild(li); });\n"
                + "} catch (e) { }\n</script></body></html>\n";
            byte[] b = Encoding.UTF8.GetBytes(html);
            c.ctx.Response.ContentType = "text/html;charset=utf-8";
            c.ctx.Response.ContentLength64 = b.Length;
            c.ctx.Response.OutputStream.Write(b, 0, b.Length);
            c.ctx.Response.Close();
        }

        // ---------------------------------------------------------------- files with Range

        /// <summary>Sends a file: 200 whole, or 206 for "Range: bytes=a-" / "bytes=a-b"; 404 when missing.</summary>
        static void SendFile(HttpListenerContext ctx, string file, string downname, bool inline)
        {
            HttpListenerResponse resp = ctx.Response;
            if (!File.Exists(file))
            {
                Reply(ctx, 404, new JObject { ["code"] = 404, ["errtip"] = "not found" });
                return;
            }
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                long len = fs.Length, start = 0, end = len - 1;
                string range = ctx.Request.Headers["Range"];
                bool partial = false;
                if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
                {
                    string[] ab = range.Substring(6).Split('-');
                    long a, b;
                    if (long.TryParse(ab[0], out a) && a < len)
                    {
                        start = a;
                        if (ab.Length > 1 && long.TryParse(ab[1], out b) && b >= a && b < len) end = b;
                        partial = true;
                    }
                    else if (long.TryParse(ab[0], out a))
                    {
                        resp.StatusCode = 416;
                        resp.AddHeader("Content-Range", "bytes */" + len);
                        resp.ContentLength64 = 0;
                        resp.Close();
                        return;
                    }
                }
                resp.StatusCode = partial ? 206 : 200;
                if (partial) resp.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + len);
                resp.AddHeader("Accept-Ranges", "bytes");
                resp.ContentType = inline ? MimeOf(downname ?? file) : "application/octet-stream";
                if (downname != null) resp.AddHeader("Content-Disposition", (inline ? "inline" : "attachment") + "; filename*=UTF-8''" + Uri.EscapeDataString(downname));
                resp.ContentLength64 = end - start + 1;
                if (ctx.Request.HttpMethod.ToUpperInvariant() != "HEAD")
                {
                    fs.Position = start;
                    byte[] buf = new byte[65536];
                    long left = end - start + 1;
                    int n;
                    while (left > 0 && (n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0)
                    {
                        resp.OutputStream.Write(buf, 0, n);
                        left -= n;
                    }
                }
                resp.Close();
            }
        }

        static string MimeOf(string name)
        {
            switch (Path.GetExtension(name).ToLowerInvariant())
            {
                case ".txt": case ".log": case ".csv": return "text/plain;charset=utf-8";
                case ".htm": case ".html": return "text/html;charset=utf-8";
                case ".pdf": return "application/pdf";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                default: return "application/octet-stream";
            }
        }
    }
}
