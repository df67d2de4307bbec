// Stands in for the product's cloud server: its storage. Everything the server knows (nodes with
// versions, locks and metas; sessions; download, edit and helper tickets; uploads in progress) is
// kept in db.json in the data folder; file contents are stored once per md5 under blobs/<md5>,
// upload parts under uploads/<uptoken>/<partnumber>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace kabalaserver
{
    internal class VersionRec
    {
        public long version;
        public string datahash;
        public long datasize;
        public string vuser;
        public long vtime;
        public string showversion = "";
    }

    internal class MetaRec
    {
        public string key;
        public string value;
        public string showkey = "";
        public string showvalue = "";
        public bool showlinkable;
    }

    internal class NodeRec
    {
        public string path;
        public bool isfile;
        public long ctime;
        public long cnum;
        public string cuser;
        public string lockuser = "";
        public string locktime = "";
        public string locktype = "";
        public List<VersionRec> versions = new List<VersionRec>(); // newest first
        public List<MetaRec> metas = new List<MetaRec>();
    }

    internal class SessionRec
    {
        public string keyid;
        public string secret;
        public string domain;
        public string uid;
        public long created;
        public long expires;
    }

    /// <summary>kind: down, view (download links), kfs (edit URL), helper (helper session URL), once (web login).</summary>
    internal class TicketRec
    {
        public string id;
        public string kind;
        public string uid;
        public string path;
        public string datahash;
        public string name;
        public string op;
        public string data;
        public string keyid;
        public string savehash = "";
        public long savesize;
        public long cnum;
        public long expires;
    }

    internal class UploadRec
    {
        public string uptoken;
        public string uid;
        public string path;
        public string filemd5;
        public long filesize;
        public long partsize;
        public long parts;
        public bool hit;
        public long expires;
    }

    internal class Db
    {
        public long seq;
        public Dictionary<string, NodeRec> nodes = new Dictionary<string, NodeRec>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SessionRec> sessions = new Dictionary<string, SessionRec>();
        public Dictionary<string, TicketRec> tickets = new Dictionary<string, TicketRec>();
        public Dictionary<string, UploadRec> uploads = new Dictionary<string, UploadRec>();
    }

    internal class Store
    {
        public readonly string dir;
        public Db db = new Db();
        public bool dirty;

        public Store(string dir)
        {
            this.dir = dir;
            Directory.CreateDirectory(Path.Combine(dir, "blobs"));
            Directory.CreateDirectory(Path.Combine(dir, "uploads"));
            Directory.CreateDirectory(Path.Combine(dir, "tmp"));
            string file = Path.Combine(dir, "db.json");
            if (File.Exists(file))
            {
                db = JsonConvert.DeserializeObject<Db>(File.ReadAllText(file));
                db.nodes = new Dictionary<string, NodeRec>(db.nodes, StringComparer.OrdinalIgnoreCase);
            }
        }

        public void Save()
        {
            string file = Path.Combine(dir, "db.json");
            File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(db, Formatting.Indented));
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
            dirty = false;
        }

        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        public static string NewId() { return Guid.NewGuid().ToString("N"); }

        public static string Norm(string p)
        {
            p = (p ?? "").Trim().Replace('\\', '/');
            while (p.EndsWith("/")) p = p.Substring(0, p.Length - 1);
            return p;
        }
        public static string Parent(string p) { int i = p.LastIndexOf('/'); return i > 0 ? p.Substring(0, i) : ""; }
        public static string Name(string p) { return p.Substring(p.LastIndexOf('/') + 1); }
        /// <summary>"@u1/a/b" → "u1"; "" when the path names no space.</summary>
        public static string SpaceOf(string p)
        {
            if (!p.StartsWith("@")) return "";
            int i = p.IndexOf('/');
            return i < 0 ? p.Substring(1) : p.Substring(1, i - 1);
        }
        public static bool Under(string p, string dir) { return p.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase); }

        public NodeRec Get(string p) { NodeRec n; return db.nodes.TryGetValue(Norm(p), out n) ? n : null; }
        public List<NodeRec> Descendants(string p) { return db.nodes.Values.Where(n => Under(n.path, p)).ToList(); }
        public List<NodeRec> Children(string p)
        {
            int len = p.Length + 1;
            return db.nodes.Values.Where(n => Under(n.path, p) && n.path.IndexOf('/', len) < 0).ToList();
        }

        /// <summary>Next node number: a node keeps the one it was made with through uploads and moves.</summary>
        public long Next() { dirty = true; return ++db.seq; }

        public NodeRec Add(string path, bool isfile, string uid)
        {
            NodeRec n = new NodeRec { path = path, isfile = isfile, ctime = Now(), cnum = Next(), cuser = uid };
            db.nodes[path] = n;
            return n;
        }

        public void Remove(NodeRec n)
        {
            foreach (NodeRec d in Descendants(n.path)) db.nodes.Remove(d.path);
            db.nodes.Remove(n.path);
            dirty = true;
        }

        /// <summary>Moves a node and everything under it to a new path.</summary>
        public void Relocate(NodeRec n, string newPath)
        {
            string old = n.path;
            foreach (NodeRec d in Descendants(old))
            {
                db.nodes.Remove(d.path);
                d.path = newPath + d.path.Substring(old.Length);
                db.nodes[d.path] = d;
            }
            db.nodes.Remove(old);
            n.path = newPath;
            dirty = true;
            db.nodes[newPath] = n;
        }

        public string BlobFile(string hash) { return Path.Combine(dir, "blobs", (hash ?? "").ToLowerInvariant()); }
        public bool HasBlob(string hash) { return hash != null && hash.Length == 32 && File.Exists(BlobFile(hash)); }
        public string UploadDir(string uptoken) { return Path.Combine(dir, "uploads", uptoken); }
        public string TempFile() { return Path.Combine(dir, "tmp", NewId()); }

        /// <summary>Copies a stream to a temp file, returning its md5 (lower-case hex) and size.</summary>
        public string WriteTemp(Stream src, string tmp, out long size)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(tmp, FileMode.Create))
            {
                byte[] buf = new byte[65536];
                int n;
                size = 0;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    md5.TransformBlock(buf, 0, n, null, 0);
                    fs.Write(buf, 0, n);
                    size += n;
                }
                md5.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(md5.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>Stores the bytes of a stream as a blob; returns their md5.</summary>
        public string PutBlob(Stream src, out long size)
        {
            string tmp = TempFile();
            string hash = WriteTemp(src, tmp, out size);
            try { if (!File.Exists(BlobFile(hash))) File.Move(tmp, BlobFile(hash)); }
            catch (IOException) { } // the same content stored at the same moment by another request
            if (File.Exists(tmp)) File.Delete(tmp);
            return hash;
        }
    }
}
