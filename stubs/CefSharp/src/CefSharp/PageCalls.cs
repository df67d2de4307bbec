// Stands in for the pages the browser would run (CefSharp's script binding calling the objects a window
// registers), not served here. A run names the calls its pages would make: the environment variable
// CEFSTUB_CALLS (calls separated by newlines or ";;") and the file CEFSTUB_CALLS_FILE (one call a line),
// each `object.method(arg1, arg2, ...)` with JSON literal arguments. On a background thread, in order, each
// call waits until an object of that name is registered and its page is loaded, then calls the public method
// of that name (any case, same number of arguments) with the arguments converted to its parameter types,
// and writes `[cef] call object.method -> <result as JSON>` to Console.Out. A call written
// `after:<text> object.method(...)` first waits, as a page's callback would, until the program has run a
// script holding <text> in a page since the call before it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    internal static class PageCalls
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, KeyValuePair<ChromiumWebBrowser, object>> objects = new Dictionary<string, KeyValuePair<ChromiumWebBrowser, object>>();
        private static readonly HashSet<ChromiumWebBrowser> pages = new HashSet<ChromiumWebBrowser>();
        private static bool started;
        private static readonly List<string> scripts = new List<string>();

        internal static void register(ChromiumWebBrowser browser, string name, object obj)
        {
            lock (sync)
            {
                objects[name] = new KeyValuePair<ChromiumWebBrowser, object>(browser, obj);
                Monitor.PulseAll(sync);
            }
            start();
        }

        internal static void loaded(ChromiumWebBrowser browser)
        {
            lock (sync)
            {
                pages.Add(browser);
                Monitor.PulseAll(sync);
            }
            start();
        }

        internal static void closed(ChromiumWebBrowser browser)
        {
            lock (sync)
            {
                pages.Remove(browser);
                List<string> names = new List<string>();
                foreach (KeyValuePair<string, KeyValuePair<ChromiumWebBrowser, object>> entry in objects)
                {
                    if (entry.Value.Key == browser)
                    {
                        names.Add(entry.Key);
                    }
                }
                foreach (string name in names)
                {
                    objects.Remove(name);
                }
            }
        }

        internal static void scripted(string script)
        {
            lock (sync)
            {
                scripts.Add(script);
                Monitor.PulseAll(sync);
            }
        }

        private static void start()
        {
            lock (sync)
            {
                if (started)
                {
                    return;
                }
                started = true;
            }
            List<string> calls = readCalls();
            if (calls.Count == 0)
            {
                return;
            }
            Thread thread = new Thread(() => run(calls));
            thread.IsBackground = true;
            thread.Start();
        }

        private static List<string> readCalls()
        {
            List<string> calls = new List<string>();
            string text = Environment.GetEnvironmentVariable("CEFSTUB_CALLS");
            if (text != null)
            {
                calls.AddRange(text.Split(new string[] { "\n", ";;" }, StringSplitOptions.None));
            }
            string file = Environment.GetEnvironmentVariable("CEFSTUB_CALLS_FILE");
            if (file != null && file.Length > 0)
            {
                calls.AddRange(File.ReadAllLines(file));
            }
            calls = calls.ConvertAll(c => c.Trim());
            calls.RemoveAll(c => c.Length == 0);
            return calls;
        }

        private static void run(List<string> calls)
        {
            int seen = 0;
            foreach (string line in calls)
            {
                string call = line;
                if (call.StartsWith("after:"))
                {
                    int space = call.IndexOf(' ');
                    string text = call.Substring(6, space - 6);
                    call = call.Substring(space + 1).Trim();
                    lock (sync)
                    {
                        while (scripts.FindIndex(seen, s => s.Contains(text)) < 0)
                        {
                            Monitor.Wait(sync);
                        }
                        seen = scripts.Count;
                    }
                }
                int open = call.IndexOf('(');
                int close = call.LastIndexOf(')');
                int dot = open > 0 ? call.LastIndexOf('.', open) : -1;
                if (dot <= 0 || close < open)
                {
                    Console.Out.WriteLine("[cef] call " + call + " -> error: not object.method(args)");
                    continue;
                }
                string name = call.Substring(0, dot).Trim();
                string method = call.Substring(dot + 1, open - dot - 1).Trim();
                object target;
                lock (sync)
                {
                    KeyValuePair<ChromiumWebBrowser, object> entry;
                    while (!objects.TryGetValue(name, out entry) || !pages.Contains(entry.Key))
                    {
                        Monitor.Wait(sync);
                    }
                    target = entry.Value;
                }
                Console.Out.WriteLine("[cef] call " + name + "." + method + " -> " + invoke(target, method, call.Substring(open + 1, close - open - 1)));
                lock (sync)
                {
                    seen = scripts.Count;
                }
            }
        }

        private static string invoke(object target, string method, string arguments)
        {
            try
            {
                JArray args = JArray.Parse("[" + arguments + "]");
                foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    ParameterInfo[] parameters = m.GetParameters();
                    if (!string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase) || parameters.Length != args.Count)
                    {
                        continue;
                    }
                    object[] values = new object[args.Count];
                    for (int i = 0; i < values.Length; i++)
                    {
                        Type type = parameters[i].ParameterType;
                        if (args[i].Type == JTokenType.Null)
                        {
                            values[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                        }
                        else
                        {
                            values[i] = args[i].ToObject(type);
                        }
                    }
                    object result = m.Invoke(target, values);
                    return JsonConvert.SerializeObject(m.ReturnType == typeof(void) ? null : result);
                }
                return "error: no method " + method + " with " + args.Count + " arguments";
            }
            catch (TargetInvocationException e)
            {
                return "error: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
        }
    }
}
