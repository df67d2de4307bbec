/*
 * Remotable object whose methods execute in the process that hosts it, answering per-path
 * sync-state queries; as written, every query returns false and kcloud does nothing.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels;

namespace bratevio
{
    public class IconService : System.MarshalByRefObject
    {
        public void kcloud(string  path)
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
