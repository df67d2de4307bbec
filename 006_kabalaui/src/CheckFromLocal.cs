using kabala.sdk.bean;

namespace kabala.ui
{
    /// <summary>
    /// Asked by DownloadJobImpl before a file is downloaded to destPath: a local file holding the
    /// node's content to copy instead, or null/"" to download from the server.
    /// </summary>
    public delegate string CheckFromLocal(string destPath, Spacenode node);
}
