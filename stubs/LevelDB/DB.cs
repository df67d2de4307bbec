// Stands in for the LevelDB .NET binding: a small persistent key-value store in one folder.
// The folder holds one append-only log (put/delete records); opening replays it into memory and
// rewrites it without the dead records. As LevelDB, a folder is opened by one DB at a time (in this
// process: Mono does not enforce file locks between processes) until Close. Errors read as
// LevelDB's: "Corruption: ..." for a damaged log, "IO error: ..." for the lock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LevelDB
{
    public class DB : IEnumerable<KeyValuePair<string, string>>
    {
        private const byte OpPut = 1, OpDelete = 2;
        private static readonly HashSet<string> locked = new HashSet<string>();
        private readonly Dictionary<string, string> data = new Dictionary<string, string>();
        private readonly object sync = new object();
        private readonly Encoding encoding;
        private FileStream log;
        private BinaryWriter writer;
        private readonly string lockPath;

        public DB(Options options, string folder, Encoding encoding)
        {
            this.encoding = encoding;
            string file = Path.Combine(folder, "data.log");
            if (!File.Exists(file) && File.Exists(file + ".tmp"))
                File.Move(file + ".tmp", file); // a rewrite stopped between its delete and its move
            if (!File.Exists(file) && (options == null || !options.CreateIfMissing))
                throw new IOException("no database in " + folder);
            Directory.CreateDirectory(folder);
            lockPath = Path.GetFullPath(folder);
            lock (locked)
                if (!locked.Add(lockPath))
                    throw new IOException("IO error: lock " + Path.Combine(folder, "LOCK") + ": already held by process");
            try
            {
                Open(file);
            }
            catch
            {
                lock (locked) locked.Remove(lockPath);
                throw;
            }
        }

        private void Open(string file)
        {
            string folder = Path.GetDirectoryName(file);
            int records = 0;
            if (File.Exists(file))
            {
                // A damaged log throws here: the caller decides what to do with the folder.
                using (var reader = new BinaryReader(File.OpenRead(file), encoding))
                {
                    try
                    {
                        while (reader.BaseStream.Position < reader.BaseStream.Length)
                        {
                            byte op = reader.ReadByte();
                            string key = reader.ReadString();
                            if (op == OpPut) data[key] = reader.ReadString();
                            else if (op == OpDelete) data.Remove(key);
                            else throw new InvalidDataException("Corruption: damaged database " + folder);
                            records++;
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        throw new InvalidDataException("Corruption: damaged database " + folder);
                    }
                }
            }
            if (records != data.Count)
            {
                string tmp = file + ".tmp";
                using (var w = new BinaryWriter(File.Create(tmp), encoding))
                {
                    foreach (var kv in data) { w.Write(OpPut); w.Write(kv.Key); w.Write(kv.Value); }
                }
                File.Delete(file);
                File.Move(tmp, file);
            }
            log = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read);
            writer = new BinaryWriter(log, encoding);
        }

        /// <summary>The value, or null when the key is absent.</summary>
        public string Get(string key, ReadOptions options)
        {
            lock (sync)
            {
                string value;
                return data.TryGetValue(key, out value) ? value : null;
            }
        }

        public void Put(string key, string value, WriteOptions options)
        {
            lock (sync)
            {
                writer.Write(OpPut); writer.Write(key); writer.Write(value ?? "");
                Flush(options != null && options.Sync);
                data[key] = value ?? "";
            }
        }

        public void Delete(string key)
        {
            lock (sync)
            {
                if (!data.ContainsKey(key)) return;
                writer.Write(OpDelete); writer.Write(key);
                Flush(false);
                data.Remove(key);
            }
        }

        public void Close()
        {
            lock (sync)
            {
                if (writer == null) return;
                writer.Close();
                writer = null;
                log = null;
                lock (locked) locked.Remove(lockPath);
            }
        }

        private void Flush(bool toDisk)
        {
            writer.Flush();
            log.Flush(toDisk);
        }

        /// <summary>Enumerates a snapshot taken when enumeration starts.</summary>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            List<KeyValuePair<string, string>> snapshot;
            lock (sync) snapshot = new List<KeyValuePair<string, string>>(data);
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
