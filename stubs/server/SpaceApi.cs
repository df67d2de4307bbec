// Stands in for the product's cloud server: the space API (signed POSTs to /kabala/space, op=...),
// the copy service (/kabala and /galvora op=globalfilecopy), download links (/kabala/data/<ticket>,
// /kabala/view/<ticket>), the KFS edit URL (/kabala/kfs/<ticket>?op=info|down|save|quit|cancel) and the
// anonymous API of a shared folder (/kabala/share/<key>).
// Paths are "@<spaceid>/dir/name"; the user sees the space "@<uid>" (My files) and "@team" (Team
// files). Error codes in the envelope: 1 bad request / not found / exists, 2 upload data error,
// 3 locked by another user.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace kabalaserver
{
    public partial class KabalaServer
    {
        JToken SpaceApi(Call c)
        {
            SessionRec s = c.session;
            switch (c.S("op"))
            {
                case "kgetnodes":
                {
                    bool simple = c.B("simplifynode", false);
                    JArray r = new JArray();
                    foreach (string p in Strings(c.S("paths")))
                    {
                        NodeRec n = store.Get(p);
                        if (n != null && Visible(n.path, s)) r.Add(NodeJson(n, !simple));
                    }
                    return r;
                }
                case "klistdir":
                {
                    NodeRec dir = NeedDir(c.S("dirpath"), s);
                    bool files = c.B("hasfile", true), dirs = c.B("hasdir", true), simple = c.B("simplifynode", false);
                    List<NodeRec> list = Sorted(store.Children(dir.path).Where(n => n.isfile ? files : dirs), c.S("sortfield"), c.B("sortasc", true));
                    return Paged(list, c.S("pagepath"), c.L("limit", 0), n => NodeJson(n, c.B("hasmeta", !simple)));
                }
                case "kqueryfiles":
                case "kquerydirs":
                {
                    NodeRec dir = NeedDir(c.S("dirpath"), s);
                    bool wantFiles = c.S("op") == "kqueryfiles", asc = c.B("sortasc", true), simple = c.B("simplifynode", false);
                    Func<string, bool> term = Term(c.S("queryterm"));
                    long depth = c.L("depth", 0);
                    string after = Store.Norm(c.S("pagepath"));
                    IEnumerable<NodeRec> q = store.Descendants(dir.path).Where(n => n.isfile == wantFiles)
                        .Where(n => depth <= 0 || n.path.Substring(dir.path.Length).Count(ch => ch == '/') <= depth)
                        .Where(n => term(n.path.Substring(dir.path.Length)));
                    if (after.Length > 0) q = q.Where(n => string.Compare(n.path, after, StringComparison.OrdinalIgnoreCase) * (asc ? 1 : -1) > 0);
                    q = asc ? q.OrderBy(n => n.path, StringComparer.OrdinalIgnoreCase) : q.OrderByDescending(n => n.path, StringComparer.OrdinalIgnoreCase);
                    long limit = c.L("limit", 0);
                    if (limit > 0) q = q.Take((int)limit);
                    return new JArray(q.Select(n => NodeJson(n, !simple)));
                }
                case "domkdirs":
                {
                    NodeRec n = MakeDirs(Store.Norm(c.S("dirpath")), s);
                    SetMetas(n, c.S("meta"));
                    return NodeJson(n, true);
                }
                case "dorename":
                {
                    NodeRec n = Need(c.S("path"), s);
                    string name = c.S("rename").Trim();
                    if (!n.path.Contains("/")) throw new ApiError(1, "a space root cannot be renamed");
                    CheckName(name);
                    string to = Store.Parent(n.path) + "/" + name;
                    NotLockedByOther(n, s);
                    NodeRec there = store.Get(to);
                    if (there != null && there != n) throw new ApiError(1, "exists: " + to);
                    store.Relocate(n, to);
                    SetMetas(n, c.S("meta"));
                    return NodeJson(n, true);
                }
                case "dodeletes":
                {
                    List<NodeRec> del = Strings(c.S("paths")).Select(p => store.Get(p)).Where(n => n != null).ToList();
                    foreach (NodeRec n in del)
                    {
                        Access(n.path, s);
                        if (!n.path.Contains("/")) throw new ApiError(1, "a space root cannot be deleted");
                        NotLockedByOther(n, s);
                    }
                    foreach (NodeRec n in del) store.Remove(n);
                    return null;
                }
                case "domoves":
                {
                    List<string> src = Strings(c.S("srcpaths")), dst = Strings(c.S("destpaths"));
                    if (src.Count != dst.Count) throw new ApiError(1, "srcpaths and destpaths differ in count");
                    for (int i = 0; i < src.Count; i++)
                    {
                        NodeRec n = Need(src[i], s);
                        string to = Store.Norm(dst[i]);
                        Access(to, s);
                        CheckName(Store.Name(to));
                        NodeRec there = store.Get(to);
                        if (there != null && there != n) throw new ApiError(1, "exists: " + to);
                        if (Store.Under(to, n.path)) throw new ApiError(1, "cannot move a folder into itself");
                        NeedDir(Store.Parent(to), s);
                        NotLockedByOther(n, s);
                        store.Relocate(n, to);
                    }
                    return null;
                }
                case "doputfiles":
                {
                    JArray r = new JArray();
                    foreach (JObject fn in JArray.Parse(c.S("filenodes")))
                    {
                        string hash = (string)fn["datahash"] ?? "";
                        if (!store.HasBlob(hash)) throw new ApiError(1, "no data with hash " + hash);
                        r.Add(NodeJson(Commit(Store.Norm((string)fn["path"]), hash, new FileInfo(store.BlobFile(hash)).Length, s, true, true), true));
                    }
                    return r;
                }
                case "dosetmetas":
                {
                    NodeRec first = null;
                    foreach (string p in Strings(c.S("paths")))
                    {
                        NodeRec n = Need(p, s);
                        SetMetas(n, c.S("meta"));
                        first = first ?? n;
                    }
                    return first == null ? null : NodeJson(first, true);
                }
                case "kaskdownload":
                case "askpdfdownload":
                {
                    NodeRec n = Need(c.S("filepath"), s, true);
                    VersionRec v = VersionOf(n, c.S("datahash"));
                    string name = c.S("downfilename").Length > 0 ? c.S("downfilename") : Store.Name(n.path);
                    if (c.S("op") == "askpdfdownload" && !name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        throw new ApiError(1, "no pdf version of " + n.path);
                    TicketRec t = NewTicket("down", s.uid, n.path, v.datahash, c.L("expiredsecond", 0) > 0 ? c.L("expiredsecond", 0) : 86400);
                    t.name = name;
                    return new JObject
                    {
                        ["url"] = c.origin + "/kabala/data/" + t.id, ["datahash"] = v.datahash, ["downname"] = name,
                        ["datasrv"] = "local", ["datasize"] = v.datasize.ToString(), ["expiredtime"] = t.expires.ToString()
                    };
                }
                case "kaskviewurl":
                {
                    NodeRec n = store.Get(c.S("filepath"));
                    if (n == null || !n.isfile || !Visible(n.path, s)) return null;
                    VersionRec v = n.versions.FirstOrDefault(x => c.S("datahash").Length == 0 || x.datahash.Equals(c.S("datahash"), StringComparison.OrdinalIgnoreCase));
                    if (v == null) return "";
                    TicketRec t = NewTicket("view", s.uid, n.path, v.datahash, c.L("timeoutseconds", 0) > 0 ? c.L("timeoutseconds", 0) : 3600);
                    t.name = Store.Name(n.path);
                    return c.origin + "/kabala/view/" + t.id;
                }
                case "askediturl":
                {
                    NodeRec n = Need(c.S("filepath"), s, true);
                    TicketRec t = NewTicket("kfs", s.uid, n.path, n.versions[0].datahash, 7 * 86400);
                    t.cnum = n.cnum;
                    return c.origin + "/kabala/kfs/" + t.id;
                }
                case "doshare":
                {
                    // an anonymous share of a folder: its API (ShareApi) takes the key in its URL
                    NodeRec dir = NeedDir(c.S("dirpath"), s);
                    TicketRec t = NewTicket("share", s.uid, dir.path, null, 7 * 86400);
                    return new JObject { ["key"] = t.id, ["api"] = c.origin + "/kabala/share/" + t.id };
                }
                case "lockfile":
                {
                    NodeRec n = Need(c.S("filepath"), s, true);
                    NotLockedByOther(n, s);
                    n.lockuser = s.uid;
                    n.locktype = c.S("locktype").Length > 0 ? c.S("locktype") : "lock-exclusive";
                    n.locktime = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                    store.dirty = true;
                    return NodeJson(n, true);
                }
                case "unlockfile":
                {
                    NodeRec n = Need(c.S("filepath"), s, true);
                    NotLockedByOther(n, s);
                    n.lockuser = n.locktime = n.locktype = "";
                    store.dirty = true;
                    return NodeJson(n, true);
                }
                case "dozip":
                    return NodeJson(Zip(Strings(c.S("paths")), Store.Norm(c.S("outputpath")), s), true);
                case "dounzip":
                    return NodeJson(Unzip(Need(c.S("filepath"), s, true), Store.Norm(c.S("outputdir")), s), true);
                case "kaskupload": return AskUpload(c);
                case "kexchangeupload": return ExchangeUpload(c);
                case "kqueryuploaded": return QueryUploaded(c);
                case "ksubmitupload": return SubmitUpload(c);
            }
            throw new ApiError(1, "unknown op " + c.S("op"));
        }

        // ---------------------------------------------------------------- rules

        /// <summary>The anonymous API of a folder shared by doshare (/kabala/share/&lt;key&gt;, unsigned): getnodes,
        /// klistdir and kaskdownload on the folder and what lies under it.</summary>
        JToken ShareApi(Call c, string key)
        {
            TicketRec t = Ticket(key, "share");
            switch (c.S("op"))
            {
                case "getnodes":
                    return new JArray(Strings(c.S("paths")).Select(p => Shared(t, p)).Where(n => n != null).Select(n => NodeJson(n, !c.B("simplifynode", false))));
                case "klistdir":
                {
                    NodeRec dir = Shared(t, c.S("dirpath"));
                    if (dir == null || dir.isfile) throw new ApiError(1, "not a shared folder: " + c.S("dirpath"));
                    return new JArray(store.Children(dir.path).Select(n => NodeJson(n, !c.B("simplifynode", false))));
                }
                case "kaskdownload":
                {
                    NodeRec n = Shared(t, c.S("filepath"));
                    if (n == null || !n.isfile) throw new ApiError(1, "not a shared file: " + c.S("filepath"));
                    TicketRec d = NewTicket("down", t.uid, n.path, n.versions[0].datahash, 86400);
                    d.name = Store.Name(n.path);
                    return new JObject
                    {
                        ["url"] = c.origin + "/kabala/data/" + d.id, ["datahash"] = d.datahash, ["downname"] = d.name,
                        ["datasrv"] = "local", ["datasize"] = n.versions[0].datasize.ToString(), ["expiredtime"] = d.expires.ToString()
                    };
                }
            }
            throw new ApiError(1, "unknown op " + c.S("op"));
        }

        /// <summary>The node at path when it is the shared folder or lies under it, else null.</summary>
        NodeRec Shared(TicketRec share, string path)
        {
            NodeRec n = store.Get(path);
            return n != null && (n.path.Equals(share.path, StringComparison.OrdinalIgnoreCase) || n.path.StartsWith(share.path + "/", StringComparison.OrdinalIgnoreCase)) ? n : null;
        }

        static bool Visible(string path, SessionRec s) { string sp = Store.SpaceOf(path); return sp == TeamSpace || sp == s.uid; }

        static void Access(string path, SessionRec s)
        {
            if (!Visible(path, s)) throw new ApiError(1, "no access to the space of " + path);
        }

        internal NodeRec Need(string path, SessionRec s, bool mustBeFile = false)
        {
            Access(Store.Norm(path), s);
            NodeRec n = store.Get(path);
            if (n == null) throw new ApiError(1, "not found: " + path);
            if (mustBeFile && !n.isfile) throw new ApiError(1, "not a file: " + path);
            return n;
        }

        NodeRec NeedDir(string path, SessionRec s)
        {
            NodeRec n = Need(path, s);
            if (n.isfile) throw new ApiError(1, "not a folder: " + path);
            return n;
        }

        static void CheckName(string name)
        {
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0) throw new ApiError(1, "bad name: " + name);
        }

        /// <summary>A file, or any file under a folder, locked by someone else refuses the change.</summary>
        void NotLockedByOther(NodeRec n, SessionRec s)
        {
            foreach (NodeRec x in new[] { n }.Concat(n.isfile ? new NodeRec[0] : store.Descendants(n.path).ToArray()))
            {
                if (x.lockuser.Length > 0 && x.lockuser != s.uid) throw new ApiError(3, "locked by " + x.lockuser + ": " + x.path);
            }
        }

        NodeRec MakeDirs(string path, SessionRec s)
        {
            Access(path, s);
            NodeRec n = store.Get(path);
            if (n != null)
            {
                if (n.isfile) throw new ApiError(1, "a file has this path: " + path);
                return n;
            }
            if (!path.Contains("/")) throw new ApiError(1, "no such space: " + path);
            CheckName(Store.Name(path));
            MakeDirs(Store.Parent(path), s);
            return store.Add(path, false, s.uid);
        }

        /// <summary>Puts stored data at a path: a new file, or a new version of the file there (no new version when the data is the latest already; createversion=false replaces the latest).</summary>
        internal NodeRec Commit(string path, string hash, long size, SessionRec s, bool createfile, bool createversion)
        {
            Access(path, s);
            NodeRec n = store.Get(path);
            if (n == null)
            {
                if (!createfile) throw new ApiError(1, "not found: " + path);
                CheckName(Store.Name(path));
                // missing parent folders are made, as domkdirs makes them
                MakeDirs(Store.Parent(path), s);
                n = store.Add(path, true, s.uid);
            }
            if (!n.isfile) throw new ApiError(1, "a folder has this path: " + path);
            NotLockedByOther(n, s);
            if (n.versions.Count > 0 && n.versions[0].datahash == hash) return n;
            VersionRec v = new VersionRec { datahash = hash, datasize = size, vuser = s.uid, vtime = Store.Now() };
            if (!createversion && n.versions.Count > 0)
            {
                v.version = n.versions[0].version;
                n.versions[0] = v;
            }
            else
            {
                v.version = n.versions.Count > 0 ? n.versions[0].version + 1 : 1;
                n.versions.Insert(0, v);
            }
            v.showversion = v.version.ToString();
            store.dirty = true;
            return n;
        }

        static VersionRec VersionOf(NodeRec n, string hash)
        {
            VersionRec v = n.versions.FirstOrDefault(x => hash.Length == 0 || x.datahash.Equals(hash, StringComparison.OrdinalIgnoreCase));
            if (v == null) throw new ApiError(1, "no version " + hash + " of " + n.path);
            return v;
        }

        /// <summary>meta: a JSON object {"key":"value"} or an array of {key, value, showkey, showvalue, showlinkable}; given keys are set.</summary>
        void SetMetas(NodeRec n, string meta)
        {
            if (meta.Trim().Length == 0) return;
            JToken t = JToken.Parse(meta);
            IEnumerable<MetaRec> given = t is JArray
                ? t.Select(x => x.ToObject<MetaRec>())
                : ((JObject)t).Properties().Select(pr => new MetaRec { key = pr.Name, value = pr.Value.ToString() });
            foreach (MetaRec m in given.ToList())
            {
                n.metas.RemoveAll(x => x.key == m.key);
                n.metas.Add(m);
            }
            store.dirty = true;
        }

        static List<string> Strings(string json)
        {
            if (json.Trim().Length == 0) return new List<string>();
            return JArray.Parse(json).Select(x => Store.Norm(x.ToString())).ToList();
        }

        static List<NodeRec> Sorted(IEnumerable<NodeRec> list, string field, bool asc)
        {
            Func<NodeRec, object> key;
            switch (field)
            {
                case "size": key = n => n.isfile && n.versions.Count > 0 ? n.versions[0].datasize : -1; break;
                case "lastmodified": key = n => n.isfile && n.versions.Count > 0 ? n.versions[0].vtime : n.ctime; break;
                default: key = n => Store.Name(n.path).ToLowerInvariant(); break;
            }
            List<NodeRec> r = list.OrderBy(key).ThenBy(n => n.path, StringComparer.OrdinalIgnoreCase).ToList();
            if (!asc) r.Reverse();
            return r;
        }

        /// <summary>Entries after pagepath (none when pagepath is not among them), at most limit; limit &lt;= 0 = all.</summary>
        static JArray Paged(List<NodeRec> list, string pagepath, long limit, Func<NodeRec, JObject> json)
        {
            int from = 0;
            if (Store.Norm(pagepath).Length > 0)
            {
                from = list.FindIndex(n => n.path.Equals(Store.Norm(pagepath), StringComparison.OrdinalIgnoreCase)) + 1;
                if (from == 0) return new JArray();
            }
            IEnumerable<NodeRec> q = list.Skip(from);
            if (limit > 0) q = q.Take((int)limit);
            return new JArray(q.Select(json));
        }

        /// <summary>queryterm "path like '…'" or "name like '…'" (% and _ wildcards); path is relative to dirpath, e.g. "/sub/a.txt".</summary>
        static Func<string, bool> Term(string term)
        {
            if (term.Trim().Length == 0) return rel => true;
            Match m = Regex.Match(term, @"^\s*(path|name)\s+like\s+'(.*)'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ApiError(1, "unsupported queryterm: " + term);
            Regex re = new Regex("^" + Regex.Escape(m.Groups[2].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            bool byName = m.Groups[1].Value.ToLowerInvariant() == "name";
            return rel => re.IsMatch(byName ? Store.Name(rel) : rel);
        }

        JObject NodeJson(NodeRec n, bool metas)
        {
            string space = Store.SpaceOf(n.path);
            JObject o = new JObject
            {
                ["path"] = n.path, ["showpath"] = SpaceName(space) + n.path.Substring(space.Length + 1), ["isfile"] = n.isfile,
                ["ctime"] = n.ctime, ["cnum"] = n.cnum, ["cuser"] = n.cuser, ["lockuser"] = n.lockuser, ["locktime"] = n.locktime
            };
            if (n.isfile) o["versions"] = new JArray(n.versions.Select(v => JObject.FromObject(v)));
            if (metas) o["metas"] = new JArray(n.metas.Select(m => JObject.FromObject(m)));
            MetaRec nick = n.metas.FirstOrDefault(m => m.key == "nickname");
            o["extend"] = new JObject { ["name"] = n.path.Contains("/") ? Store.Name(n.path) : SpaceName(space), ["nickname"] = nick == null ? "" : nick.value };
            return o;
        }

        // ---------------------------------------------------------------- copy, new file

        /// <summary>Copies each of paths into dirpath under its own name; a name taken gets " - 副本" / " - 副本 (n)" as the client names copies, or with versionable a new version of the file there.</summary>
        JToken CopyOp(Call c, bool versionable)
        {
            NodeRec dir = NeedDir(c.S("dirpath"), c.session);
            bool asVersion = versionable && c.B("versionable", false);
            foreach (string p in Strings(c.S("paths")))
            {
                NodeRec src = Need(p, c.session);
                if (dir.path.Equals(src.path, StringComparison.OrdinalIgnoreCase) || Store.Under(dir.path, src.path)) throw new ApiError(1, "cannot copy a folder into itself");
                string to = dir.path + "/" + Store.Name(src.path);
                NodeRec there = store.Get(to);
                if (there != null && asVersion && there.isfile && src.isfile) { Commit(to, src.versions[0].datahash, src.versions[0].datasize, c.session, false, true); continue; }
                if (there != null) to = FreeName(dir.path, Store.Name(src.path), " - 副本");
                CopyTree(src, to, c.session);
            }
            return null;
        }

        void CopyTree(NodeRec src, string to, SessionRec s)
        {
            if (src.isfile)
            {
                Commit(to, src.versions[0].datahash, src.versions[0].datasize, s, true, true);
                return;
            }
            MakeDirs(to, s);
            foreach (NodeRec ch in store.Children(src.path)) CopyTree(ch, to + "/" + Store.Name(ch.path), s);
        }

        string FreeName(string dir, string name, string mark)
        {
            string ext = Path.GetExtension(name), pure = Path.GetFileNameWithoutExtension(name);
            for (int i = 0; ; i++)
            {
                string to = dir + "/" + pure + mark + (i > 0 ? " (" + i + ")" : "") + ext;
                if (store.Get(to) == null) return to;
            }
        }

        /// <summary>globalnewfile: an empty file newname[.filetype] in dirpath (a taken name gets " (n)"); answers its path.</summary>
        JToken NewFile(Call c)
        {
            NodeRec dir = NeedDir(c.S("dirpath"), c.session);
            string name = c.S("newname").Trim(), type = c.S("filetype").Trim().TrimStart('.');
            if (type.Length > 0 && !name.EndsWith("." + type, StringComparison.OrdinalIgnoreCase)) name += "." + type;
            CheckName(name);
            string to = store.Get(dir.path + "/" + name) == null ? dir.path + "/" + name : FreeName(dir.path, name, "");
            long size;
            string hash = store.PutBlob(new MemoryStream(), out size);
            return Commit(to, hash, 0, c.session, true, true).path;
        }

        // ---------------------------------------------------------------- zip / unzip

        NodeRec Zip(List<string> paths, string output, SessionRec s)
        {
            string tmp = store.TempFile();
            long size;
            string hash;
            try
            {
                using (ZipArchive zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
                {
                    foreach (string p in paths)
                    {
                        NodeRec n = Need(p, s);
                        foreach (NodeRec x in new[] { n }.Concat(n.isfile ? new NodeRec[0] : store.Descendants(n.path).ToArray()))
                        {
                            string entry = Store.Name(n.path) + x.path.Substring(n.path.Length);
                            if (x.isfile) zip.CreateEntryFromFile(store.BlobFile(x.versions[0].datahash), entry);
                            else zip.CreateEntry(entry + "/");
                        }
                    }
                }
                using (FileStream fs = File.OpenRead(tmp)) hash = store.PutBlob(fs, out size);
            }
            finally { File.Delete(tmp); }
            return Commit(output, hash, size, s, true, true);
        }

        NodeRec Unzip(NodeRec file, string outdir, SessionRec s)
        {
            NodeRec dir = MakeDirs(outdir, s);
            using (ZipArchive zip = ZipFile.OpenRead(store.BlobFile(file.versions[0].datahash)))
            {
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string rel = Store.Norm(e.FullName);
                    if (rel.Length == 0) continue;
                    if (rel.Split('/').Any(x => x == ".." || x == ".")) throw new ApiError(1, "bad entry " + e.FullName);
                    if (e.FullName.EndsWith("/")) { MakeDirs(dir.path + "/" + rel, s); continue; }
                    if (rel.Contains("/")) MakeDirs(dir.path + "/" + Store.Parent(rel), s);
                    long size;
                    string hash;
                    using (Stream es = e.Open()) hash = store.PutBlob(es, out size);
                    Commit(dir.path + "/" + rel, hash, size, s, true, true);
                }
            }
            return dir;
        }

        // ---------------------------------------------------------------- download links and KFS edit URL

        void Download(Call c, string id)
        {
            TicketRec t;
            string file;
            lock (gate)
            {
                if (!store.db.tickets.TryGetValue(id, out t) || (t.kind != "down" && t.kind != "view") || t.expires < Store.Now())
                {
                    Reply(c.ctx, 404, new JObject { ["code"] = 404, ["errtip"] = "no such download" });
                    return;
                }
                file = store.BlobFile(t.datahash);
            }
            SendFile(c.ctx, file, t.name, t.kind == "view");
        }

        /// <summary>
        /// KFS edit URL of one file (made by askediturl): GET ?op=info → {filecnum, edituid, filepath,
        /// filemd5, filesize, savemd5, savesize} (strings); GET ?op=down → the file (Range); POST
        /// ?op=save, multipart part "file" → kept as the edit's saved copy; GET ?op=quit → the saved
        /// copy becomes a new version (by the editing user) and the URL ends; GET ?op=cancel → ends
        /// without change. 200 on success, 404 for an unknown/ended URL, 409 with the envelope on errors.
        /// </summary>
        void KfsEdit(Call c, string id)
        {
            string op = c.S("op");
            try
            {
                string savedHash = null;
                long savedSize = 0;
                if (op == "save")
                {
                    using (Stream part = PartData(c.ctx.Request)) savedHash = store.PutBlob(part, out savedSize);
                }
                string file = null;
                JToken data = null;
                lock (gate)
                {
                    try
                    {
                        TicketRec t;
                        if (!store.db.tickets.TryGetValue(id, out t) || t.kind != "kfs" || t.expires < Store.Now())
                        {
                            Reply(c.ctx, 404, new JObject { ["code"] = 404, ["errtip"] = "no such edit" });
                            return;
                        }
                        NodeRec n = store.Get(t.path);
                        if (n == null) throw new ApiError(1, "not found: " + t.path);
                        SessionRec who = new SessionRec { uid = t.uid };
                        switch (op)
                        {
                            case "info":
                                data = new JObject
                                {
                                    ["filecnum"] = t.cnum.ToString(), ["edituid"] = t.uid, ["filepath"] = n.path,
                                    ["filemd5"] = n.versions[0].datahash, ["filesize"] = n.versions[0].datasize.ToString(),
                                    ["savemd5"] = t.savehash, ["savesize"] = t.savesize.ToString()
                                };
                                break;
                            case "down":
                                file = store.BlobFile(n.versions[0].datahash);
                                break;
                            case "save":
                                t.savehash = savedHash;
                                t.savesize = savedSize;
                                store.dirty = true;
                                break;
                            case "quit":
                                if (t.savehash.Length > 0) Commit(n.path, t.savehash, t.savesize, who, false, true);
                                store.db.tickets.Remove(id);
                                store.dirty = true;
                                break;
                            case "cancel":
                                store.db.tickets.Remove(id);
                                store.dirty = true;
                                break;
                            default:
                                throw new ApiError(1, "unknown op " + op);
                        }
                    }
                    finally { if (store.dirty) store.Save(); }
                }
                if (file != null) SendFile(c.ctx, file, null, false);
                else Reply(c.ctx, 200, new JObject { ["code"] = 0, ["data"] = data ?? JValue.CreateNull(), ["errtip"] = "" });
            }
            catch (Exception e)
            {
                ApiError ae = e as ApiError;
                try { Reply(c.ctx, 409, new JObject { ["code"] = ae != null ? ae.code : 1, ["data"] = JValue.CreateNull(), ["errtip"] = e.Message }); }
                catch (Exception) { }
            }
        }
    }
}
