using System;
using System.Runtime.InteropServices;

namespace kwinconflict
{
    /// <summary>
    /// IShellIconOverlayIdentifier::GetOverlayInfo() flags
    /// <see cref="http://msdn.microsoft.com/en-us/library/bb776623(v=VS.85).aspx"/>
    /// </summary>
    [Flags]
    public enum ISIOI : uint
    {
        ISIOI_ICONFILE = 0x00000001,  // path to file containing icon
        ISIOI_ICONINDEX = 0x00000002,  // index to icon in file
    }

    /// <summary>
    /// Exposes methods that enable a Shell view to display an icon
    /// on top of a namespace item's existing icon.
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/en-us/library/cc144067(v=VS.85).aspx"/>
    [ComImport,
    Guid("0c6c4200-c589-11d0-999a-00c04fd655e1"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellIconOverlayIdentifier
    {
        [PreserveSig]
        int IsMemberOf([MarshalAs(UnmanagedType.LPWStr)] string pwszPath, uint dwAttrib);

        [PreserveSig]
        int GetOverlayInfo(IntPtr pwszIconFile, int cchMax, out int pIndex, out uint pdwFlags);

        [PreserveSig]
        int GetPriority(out int pPriority);
    }
}
