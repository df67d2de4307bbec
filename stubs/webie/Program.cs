// Stands in for webie, the web-page window that kwinhelper starts for its webie operation (not part of
// the project): it reads the file the helper hands it (title=...&_&url=...&_&copyable=...), prints
// what it got and shows a window with that title and the address (selectable when copyable is true).
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace webie
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: webie <parameter file>");
                return 1;
            }
            Dictionary<string, string> p = new Dictionary<string, string>();
            foreach (string pair in File.ReadAllText(args[0]).Split(new[] { "&_&" }, StringSplitOptions.None))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) p[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            string title = p.ContainsKey("title") ? p["title"] : "";
            string url = p.ContainsKey("url") ? p["url"] : "";
            bool copyable = p.ContainsKey("copyable") && p["copyable"] == "true";
            Console.WriteLine("[webie] title=" + title + " url=" + url + " copyable=" + copyable);
            Form form = new Form { Text = title, Width = 640, Height = 120 };
            form.Controls.Add(new TextBox { Text = url, ReadOnly = true, Enabled = copyable, Dock = DockStyle.Top });
            Application.Run(form);
            return 0;
        }
    }
}
