using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using DokanNet;

namespace bratevio.dokan
{
    /// <summary>
    /// A store behind the drive: DokanFileSystem turns each Dokan callback into one of these calls,
    /// with the path in Dokan form (\space\dir\file) and the calling process in the KContext.
    /// </summary>
    public interface KFileSystemInterface
    {
        NtStatus CreateDirectory(KContext context, string dokanpath);

        Stream OpenStream(KContext context, string dokanpath, string dokancmd, FileMode mode, System.IO.FileAccess access, FileShare share, FileOptions options, FileAttributes attributes);

        NtStatus DeleteDirectory(KContext context, string dokanpath);

        NtStatus DeleteFile(KContext context, string dokanpath);

        IList<KFileInformation> FindFiles(KContext context, string dokanpath);

        /// <summary>Null when the path is not there.</summary>
        KFileInformation GetFileInformation(KContext context, string dokanpath);

        void GetVolumeLabel(out string volumeLabel);

        void GetDiskFreeSpace(out long freeBytesAvailable, out long totalBytes, out long totalFreeBytes);

        NtStatus MoveOrRename(KContext context, string dokanpath, string dokannewpath, bool replace);

        NtStatus SetFileAttributes(KContext context, string dokanpath, FileAttributes attr);

        NtStatus SetFileTime(KContext context, string dokanpath, DateTime? ctime, DateTime? atime, DateTime? mtime);

        NtStatus SetFileSecurity(KContext context, string dokanpath, FileSystemSecurity security, AccessControlSections sections);
    }
}
