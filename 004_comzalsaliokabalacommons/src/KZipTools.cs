using System.IO;
using System.IO.Compression;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Zip archives.</summary>
    public class KZipTools
    {
        /// <summary>
        /// Zips every file below srcDir into zipFile (replaced if present, its folder made if
        /// missing). Files are read while other processes may still write them, as log files are.
        /// </summary>
        public static void doZip(string srcDir, string zipFile)
        {
            KFileTools.deleteFile(zipFile);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipFile)));
            string root = Path.GetFullPath(srcDir).TrimEnd('/', '\\');
            using (ZipArchive zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    ZipArchiveEntry entry = zip.CreateEntry(KFileTools.parsePath(file.Substring(root.Length + 1)));
                    using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream dest = entry.Open())
                        src.CopyTo(dest);
                }
            }
        }
    }
}
