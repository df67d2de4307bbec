using System;

namespace bratevio
{
    public class IPCDefaultService : MarshalByRefObject
    {
        public string getSpacePaths(string pathArray)
        {
            return "";
        }

        public void openUrl(string url)
        {
        }

        public void RefershDriverCache(string url)
        {
        }
    }
}
