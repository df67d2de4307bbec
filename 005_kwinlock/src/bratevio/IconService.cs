using System;

namespace bratevio
{
    /// <summary>
    /// Remoting contract for the background service; the add-in obtains a proxy to it by type, so
    /// the type and method signatures must stay aligned with the service.
    /// </summary>
    public class IconService : System.MarshalByRefObject
    {
        public void kcloud(string path)
        {
        }

        public bool uploaded(string path)
        {
            return false;
        }

        public bool conflict(string path)
        {
            return false;
        }

        public bool isLocked(string path)
        {
            return false;
        }

        public bool waitupload(string path)
        {
            return false;
        }

        public bool uploading(string path)
        {
            return false;
        }
    }
}
