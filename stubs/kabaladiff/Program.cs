// Stands in for kabaladiff.exe, the file compare tool that kwinhelper starts for its diff operation (not
// part of the project). It takes the helper's arguments (-name N -onefile URL -onesize S -twofile URL
// -twosize S), downloads both files and shows, in a window and on standard output, whether they differ
// and where: the first differing byte and its line, or the shorter file's end.
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

namespace kabaladiff
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Dictionary<string, string> a = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i]] = args[i + 1];
            if (!a.ContainsKey("-onefile") || !a.ContainsKey("-twofile"))
            {
                Console.Error.WriteLine("usage: kabaladiff -name N -onefile URL -onesize S -twofile URL -twosize S");
                return 1;
            }
            string name = a.ContainsKey("-name") ? a["-name"] : "";
            byte[] one, two;
            using (WebClient web = new WebClient())
            {
                one = web.DownloadData(a["-onefile"]);
                two = web.DownloadData(a["-twofile"]);
            }
            string result = Compare(one, two);
            Console.WriteLine("[kabaladiff] " + name + ": " + one.Length + " and " + two.Length + " bytes, " + result);
            Form form = new Form { Text = "kabaladiff " + name, Width = 640, Height = 120 };
            form.Controls.Add(new Label { Text = result, Dock = DockStyle.Fill });
            Application.Run(form);
            return 0;
        }

        private static string Compare(byte[] one, byte[] two)
        {
            int line = 1;
            for (int i = 0; i < Math.Min(one.Length, two.Length); i++)
            {
                if (one[i] != two[i]) return "differ at byte " + (i + 1) + ", line " + line;
                if (one[i] == '\n') line++;
            }
            if (one.Length == two.Length) return "the same";
            return "differ at byte " + (Math.Min(one.Length, two.Length) + 1) + ", line " + line + ": the end of the shorter file";
        }
    }
}
