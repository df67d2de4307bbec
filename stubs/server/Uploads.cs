// Stands in for the product's cloud server: uploads (kaskupload, kexchangeupload, kqueryuploaded,
// ksubmitupload and the data parts).
//
// THE UPLOAD EXCHANGE (what kabala.sdk.upload.KabalaUploader speaks to this server)
// The four calls are the signed POSTs KabalaSpace.askupload / exchangeupload / queryuploaded /
// submitupload send to the space API of the file's path; the data parts go to plain (unsigned) URLs
// that carry the uptoken. All answers are the usual envelope {code, data, errtip}, HTTP 200.
//
// 1. kaskupload  filepath, filemd5 (hex, may be ""), filesize, chunksize, hopesrvs (ignored),
//    expiredsecond, iscreatefile, iscreateversion, baseurl.
//    Allowed when the path is a file not locked by another user (else code 3), or is free with
//    iscreatefile=true and its folder exists (else code 1). Answer: UploadObject, numbers as strings:
//      uptoken      the upload's id
//      upmethod     "put": send the parts;  "hit": the server already holds data with filemd5 and
//                   filesize, send no part and go straight to ksubmitupload (UPLOADRESULT_HIT)
//      httpurl      "<base>/kabala/upload/<uptoken>" ("" for a hit); part i goes to httpurl + "/" + i.
//                   base = baseurl when given, else the address the request was sent to
//      httpheaders  {} (headers to send with each part), httpmultiforms {} (fields of a multipart part)
//      partnumber   n = the number of parts (0 for a hit or an empty file)
//      partmaxsize  the part size: parts 1..n-1 hold exactly this many bytes, part n the rest
//                   (chunksize > 0 gives chunksize, otherwise the whole file is one part)
//      partminsize  "1";  datasrv "local";  expiredtime  ms epoch after which the uptoken is void
//                   (expiredsecond, default 86400)
//    An error answer means "not allowed" (the lock probes of 009 and 010 rely on it).
// 2. Data part i (1..n): PUT <httpurl>/<i> with the raw bytes as the body (KHttpClient.doPutStream),
//    or POST/PUT multipart/form-data with the bytes in the part named "file"
//    (KHttpClient.doUploadMutilform). Its size must be the one given by partmaxsize / the rest.
//    Answer data = Updata {uptoken, partnumber, partmd5, partsize}; code 2 for an unknown or expired
//    uptoken, a part number outside 1..n or a wrong size. Sending a part again replaces it.
// 3. kexchangeupload  uptoken, partnumber i, baseurl → UploadObject for part i: upmethod "put",
//    httpurl = the exact URL of part i, httpheaders {}, httpmultiforms {}, partnumber "i",
//    partminsize = partmaxsize = the size part i must have.
// 4. kqueryuploaded  uptoken → [Updata] of the parts stored so far (resume: send only the others).
// 5. ksubmitupload  filepath (the one asked for), uptoken, meta (JSON as for dosetmetas, or ""),
//    version (a label, shown as showversion, or ""), iscreatefile, iscreateversion ("True"/"False").
//    Joins parts 1..n (or takes the hit data), checks the size against filesize and the md5 against
//    filemd5 (when one was given), then stores it: a new file (iscreatefile=True), a new version
//    (iscreateversion=True) or in place of the latest version (iscreateversion=False); nothing new
//    when the latest version already has that md5. Answer data = the node. Errors: code 2 (uptoken
//    unknown or expired, a part missing, size or md5 mismatch: the parts are dropped, start again with
//    kaskupload), code 3 (locked by another user), code 1 (anything else). The uptoken ends here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace kabalaserver
{
    public partial class KabalaServer
    {
        JToken AskUpload(Call c)
        {
            SessionRec s = c.session;
            string path = Store.Norm(c.S("filepath"));
            Access(path, s);
            NodeRec n = store.Get(path);
            if (n == null)
            {
                if (!c.B("iscreatefile", false)) throw new ApiError(1, "not found: " + path);
                CheckName(Store.Name(path));
                // missing parent folders are made, as domkdirs makes them
                MakeDirs(Store.Parent(path), s);
            }
            else
            {
                if (!n.isfile) throw new ApiError(1, "a folder has this path: " + path);
                NotLockedByOther(n, s);
            }
            long size = c.L("filesize", -1), chunk = c.L("chunksize", 0), exp = c.L("expiredsecond", 0);
            if (size < 0) throw new ApiError(1, "bad filesize " + c.S("filesize"));
            string md5 = c.S("filemd5").Trim().ToLowerInvariant();
            long now = Store.Now();
            foreach (UploadRec old in store.db.uploads.Values.Where(x => x.expires < now).ToList()) DropUpload(old);
            UploadRec u = new UploadRec
            {
                uptoken = Store.NewId(), uid = s.uid, path = path, filemd5 = md5, filesize = size,
                partsize = chunk > 0 ? chunk : Math.Max(size, 1), expires = now + (exp > 0 ? exp : 86400) * 1000
            };
            u.hit = md5.Length == 32 && store.HasBlob(md5) && new FileInfo(store.BlobFile(md5)).Length == size;
            u.parts = u.hit || size == 0 ? 0 : (size + u.partsize - 1) / u.partsize;
            store.db.uploads[u.uptoken] = u;
            store.dirty = true;
            return UploadJson(u, u.hit ? "hit" : "put", u.hit ? "" : PartBase(c) + u.uptoken, u.parts, 1, u.partsize);
        }

        JToken ExchangeUpload(Call c)
        {
            UploadRec u = Upload(c.S("uptoken"), c.session);
            long i = c.L("partnumber", 0);
            long size = PartSize(u, i);
            return UploadJson(u, "put", PartBase(c) + u.uptoken + "/" + i, i, size, size);
        }

        JToken QueryUploaded(Call c)
        {
            UploadRec u = Upload(c.S("uptoken"), c.session);
            JArray r = new JArray();
            for (long i = 1; i <= u.parts; i++)
            {
                string f = Path.Combine(store.UploadDir(u.uptoken), i.ToString());
                if (File.Exists(f)) r.Add(Updata(u, i, f));
            }
            return r;
        }

        JToken SubmitUpload(Call c)
        {
            SessionRec s = c.session;
            UploadRec u = Upload(c.S("uptoken"), s);
            if (!u.path.Equals(Store.Norm(c.S("filepath")), StringComparison.OrdinalIgnoreCase)) throw new ApiError(1, "filepath differs from the one asked for: " + u.path);
            string hash = u.filemd5;
            long size = u.filesize;
            if (!u.hit)
            {
                string tmp = store.TempFile();
                try
                {
                    using (FileStream all = new FileStream(tmp, FileMode.Create))
                    {
                        for (long i = 1; i <= u.parts; i++)
                        {
                            string f = Path.Combine(store.UploadDir(u.uptoken), i.ToString());
                            if (!File.Exists(f)) throw new ApiError(2, "part " + i + " of " + u.parts + " is missing");
                            using (FileStream part = File.OpenRead(f)) part.CopyTo(all);
                        }
                    }
                    using (FileStream all = File.OpenRead(tmp)) hash = store.PutBlob(all, out size);
                }
                finally { File.Delete(tmp); }
                if (size != u.filesize || (u.filemd5.Length > 0 && hash != u.filemd5))
                {
                    DropUpload(u);
                    throw new ApiError(2, "uploaded data differs: size " + size + "/" + u.filesize + ", md5 " + hash + "/" + u.filemd5);
                }
            }
            NodeRec n = Commit(u.path, hash, size, s, c.B("iscreatefile", true), c.B("iscreateversion", true));
            if (c.S("version").Length > 0 && n.versions[0].datahash == hash) n.versions[0].showversion = c.S("version");
            SetMetas(n, c.S("meta"));
            DropUpload(u);
            return NodeJson(n, true);
        }

        /// <summary>PUT or POST /kabala/upload/&lt;uptoken&gt;/&lt;i&gt;: raw body or multipart part "file".</summary>
        void UploadPart(Call c)
        {
            try
            {
                string[] seg = c.path.Split('/');
                long i;
                if (seg.Length != 5 || !long.TryParse(seg[4], out i)) throw new ApiError(2, "bad part URL " + c.path);
                UploadRec u;
                long expect;
                lock (gate)
                {
                    if (!store.db.uploads.TryGetValue(seg[3], out u) || u.expires < Store.Now()) throw new ApiError(2, "unknown or expired uptoken");
                    expect = PartSize(u, i);
                }
                string dir = store.UploadDir(u.uptoken), tmp = Path.Combine(dir, i + "." + Store.NewId());
                Directory.CreateDirectory(dir);
                long size;
                try { using (Stream data = PartData(c.ctx.Request)) store.WriteTemp(data, tmp, out size); }
                catch (Exception) { File.Delete(tmp); throw; }
                if (size != expect)
                {
                    File.Delete(tmp);
                    throw new ApiError(2, "part " + i + " must have " + expect + " bytes, got " + size);
                }
                string f = Path.Combine(dir, i.ToString());
                lock (gate)
                {
                    if (File.Exists(f)) File.Delete(f);
                    File.Move(tmp, f);
                }
                Reply(c.ctx, 200, new JObject { ["code"] = 0, ["data"] = Updata(u, i, f), ["errtip"] = "" });
            }
            catch (Exception e)
            {
                ReplyError(c.ctx, e);
            }
        }

        UploadRec Upload(string uptoken, SessionRec s)
        {
            UploadRec u;
            if (!store.db.uploads.TryGetValue(uptoken, out u) || u.expires < Store.Now()) throw new ApiError(2, "unknown or expired uptoken");
            if (u.uid != s.uid) throw new ApiError(2, "not your uptoken");
            return u;
        }

        static long PartSize(UploadRec u, long i)
        {
            if (i < 1 || i > u.parts) throw new ApiError(2, "part " + i + " is not in 1.." + u.parts);
            return i < u.parts ? u.partsize : u.filesize - u.partsize * (u.parts - 1);
        }

        void DropUpload(UploadRec u)
        {
            store.db.uploads.Remove(u.uptoken);
            store.dirty = true;
            try { if (Directory.Exists(store.UploadDir(u.uptoken))) Directory.Delete(store.UploadDir(u.uptoken), true); } catch (IOException) { }
        }

        static string PartBase(Call c)
        {
            string b = c.S("baseurl").Trim().TrimEnd('/');
            return (b.Length > 0 ? b : c.origin) + "/kabala/upload/";
        }

        static JObject UploadJson(UploadRec u, string method, string url, long partnumber, long min, long max)
        {
            return new JObject
            {
                ["uptoken"] = u.uptoken, ["upmethod"] = method, ["httpurl"] = url, ["httpheaders"] = new JObject(), ["httpmultiforms"] = new JObject(),
                ["partnumber"] = partnumber.ToString(), ["partminsize"] = min.ToString(), ["partmaxsize"] = max.ToString(),
                ["datasrv"] = "local", ["expiredtime"] = u.expires.ToString()
            };
        }

        static JObject Updata(UploadRec u, long i, string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (MD5 md5 = MD5.Create())
            {
                string hex = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                return new JObject { ["uptoken"] = u.uptoken, ["partnumber"] = i, ["partmd5"] = hex, ["partsize"] = fs.Length };
            }
        }

        /// <summary>The bytes of a data request: the part named "file" of a multipart body, else the raw body.</summary>
        static Stream PartData(HttpListenerRequest req)
        {
            string ct = req.ContentType ?? "";
            if (!ct.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase)) return req.InputStream;
            string boundary = ct.Substring(ct.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Trim('"', ' ');
            // Read up to the closing delimiter, not to the end of the body: doUploadMutilform sends
            // chunked and under Mono ends the body only after it has read the answer, and Mono's
            // chunked reader returns only a full buffer, so a chunked body is read byte by byte.
            byte[] close = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n"), buf = new byte[65536];
            MemoryStream ms = new MemoryStream();
            int n;
            while ((n = req.InputStream.Read(buf, 0, req.ContentLength64 < 0 ? 1 : buf.Length)) > 0)
            {
                ms.Write(buf, 0, n);
                if (buf[n - 1] == '\n' && EndsWith(ms, close)) break;
            }
            byte[] all = ms.ToArray(), delim = Encoding.ASCII.GetBytes("--" + boundary), end = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int pos = IndexOf(all, delim, 0);
            while (pos >= 0)
            {
                int hs = pos + delim.Length + 2, he = IndexOf(all, Encoding.ASCII.GetBytes("\r\n\r\n"), hs);
                if (he < 0) break;
                int next = IndexOf(all, end, he + 4);
                if (next < 0) break;
                if (Encoding.UTF8.GetString(all, hs, he - hs).Contains("name=\"file\"")) return new MemoryStream(all, he + 4, next - he - 4);
                pos = next + 2;
            }
            throw new ApiError(2, "no part named file");
        }

        static bool EndsWith(MemoryStream ms, byte[] tail)
        {
            if (ms.Length < tail.Length) return false;
            byte[] b = ms.GetBuffer();
            int o = (int)ms.Length - tail.Length;
            for (int i = 0; i < tail.Length; i++) if (b[o + i] != tail[i]) return false;
            return true;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = Array.IndexOf(hay, needle[0], from); i >= 0 && i <= hay.Length - needle.Length; i = Array.IndexOf(hay, needle[0], i + 1))
            {
                int k = 1;
                while (k < needle.Length && hay[i + k] == needle[k]) k++;
                if (k == needle.Length) return i;
            }
            return -1;
        }
    }
}
