/*
 * Defines a remotable icon-state service, reached across remoting boundaries by reference, whose
 * query methods each return false and whose kcloud method does nothing.
 */
using System;
using System.Timers;

namespace bratevio
{
    public class IconService : MarshalByRefObject
    {
        public void kcloud(String path) { }
        public bool uploaded(String path) { return false; }
        public bool conflict(String path) { return false; }
        public bool waitupload(String path) { return false; }
        public bool uploading(String path) { return false; }
    }
}
