/*
 * Remoting contract type for a path's upload state. Every query here returns false and kcloud does
 * nothing, so real answers come from the remote object behind the proxy.
 */
using System;

namespace bratevio
{
    public class IconService : MarshalByRefObject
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
