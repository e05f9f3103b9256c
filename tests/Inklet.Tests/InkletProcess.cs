using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Inklet.Tests {
    /// <summary>
    /// The real Inklet.exe under mono, with a fresh profile and HOME, played through the WebView2
    /// stand-in: lines to its standard input, lines read back from its standard output.
    /// </summary>
    public sealed class InkletProcess : IDisposable {
        public static readonly string BuildDirectory = FindBuild();
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public readonly string Profile, Home, Exe;
        public readonly Process Process;
        public string WindowId;
        readonly List<string> lines = new List<string>();
        readonly StringBuilder errors = new StringBuilder();
        readonly List<string> owned = new List<string>();
        int nextId = 1;

        static string FindBuild() {
            var here = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            string configuration = here.Parent.Name;
            while (!Directory.Exists(Path.Combine(here.FullName, "src"))) here = here.Parent;
            return Path.Combine(here.FullName, "src", "bin", configuration);
        }

        public static string TempFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "inklet-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Starts the program and waits for its page to load (unless wait is false).</summary>
        public InkletProcess(string arguments = "", string profile = null, string home = null, string exe = null, IDictionary<string, string> environment = null, bool wait = true) {
            if (profile == null) owned.Add(profile = TempFolder());
            if (home == null) owned.Add(home = TempFolder());
            Home = home;
            // An empty profile starts the default one, LocalApplicationData/Inklet under HOME.
            Profile = profile == "" ? Path.Combine(home, ".local", "share", "Inklet") : profile;
            Exe = exe ?? Path.Combine(BuildDirectory, "Inklet.exe");
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments + (profile == "" ? "" : " --profile \"" + Profile + "\"")) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
            // The start-up update probe reads a manifest on this machine, never the default endpoints.
            start.EnvironmentVariables["INKLET_UPDATE_MANIFEST_URL"] = Path.Combine(Home, "no-update.json");
            if (environment != null) foreach (var pair in environment) start.EnvironmentVariables[pair.Key] = pair.Value;
            Process = Process.Start(start);
            Process.StandardInput.AutoFlush = true;
            new Thread(() => { string line; while ((line = Process.StandardOutput.ReadLine()) != null) lock (lines) { lines.Add(line); Monitor.PulseAll(lines); } }) { IsBackground = true }.Start();
            new Thread(() => { string line; while ((line = Process.StandardError.ReadLine()) != null) lock (errors) errors.AppendLine(line); }) { IsBackground = true }.Start();
            if (!wait) return;
            string navigated = WaitLine(line => line.StartsWith("1 navigate https://inklet.local/index.html?window=") && line.EndsWith(" 200"));
            WindowId = navigated.Split(' ')[2].Split('=')[1];
        }

        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        /// <summary>The first line from index on that matches, waiting for it.</summary>
        public string WaitLine(Func<string, bool> match, int timeout = 20000, int from = 0) {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            lock (lines) {
                while (true) {
                    for (int i = from; i < lines.Count; i++) if (match(lines[i])) return lines[i];
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left)) {
                        if (lines.Skip(from).Any(match)) continue;
                        string stderr; lock (errors) stderr = errors.ToString();
                        throw new TimeoutException("no such line; output:\n" + string.Join("\n", lines.Select(l => l.Length > 300 ? l.Substring(0, 300) : l)) + "\nerrors:\n" + stderr);
                    }
                }
            }
        }

        public void Send(string line) { Process.StandardInput.WriteLine(line); }

        /// <summary>Posts a command as the page does and returns the reply: {id, result} or {id, error}.</summary>
        public Dictionary<string, object> Post(string command, object args = null, int view = 1, int timeout = 20000) {
            int id = Interlocked.Increment(ref nextId) + 1000;
            Send(view + " message " + Json.Serialize(new { id, command, args = args ?? new { } }));
            return Message(view, "{\"id\":" + id + ",", timeout, 0);
        }

        /// <summary>The JSON of the first message to view from line index from on that starts with start.</summary>
        Dictionary<string, object> Message(int view, string start, int timeout, int from) {
            string prefix = view + " message ";
            return Json.Deserialize<Dictionary<string, object>>(WaitLine(line => line.StartsWith(prefix + start), timeout, from).Substring(prefix.Length));
        }

        /// <summary>Posts a command that shows a file dialog, answers the dialog (Escape cancels it when
        /// answer is null; overwrite confirms replacing a file), runs during, and returns the reply.</summary>
        public Dictionary<string, object> PostThroughDialog(string command, object args, string title, string answer, bool overwrite = false, Action during = null) {
            int id = Interlocked.Increment(ref nextId) + 1000, count = Lines.Length;
            Send("1 message " + Json.Serialize(new { id, command, args }));
            Screen.Answer(title, answer, answer == null ? "Escape" : "Return");
            if (overwrite) { Thread.Sleep(800); Screen.Xdotool("key Return"); }
            during?.Invoke();
            return Message(1, "{\"id\":" + id + ",", 20000, count);
        }

        /// <summary>hello and ready, as the page starts; returns the active document's id.</summary>
        public string Ready() {
            string id = Call("hello")["document"]["id"];
            Call("ready");
            return id;
        }

        public dynamic Call(string command, object args = null, int view = 1, int timeout = 20000) {
            var reply = Post(command, args, view, timeout);
            Assert.False(reply.ContainsKey("error"), command + ": " + (reply.ContainsKey("error") ? reply["error"] : ""));
            return reply["result"];
        }

        public string Error(string command, object args = null, int view = 1) {
            var reply = Post(command, args, view);
            Assert.True(reply.ContainsKey("error"), command + " was not refused");
            return (string)reply["error"];
        }

        /// <summary>The data of the next event of that name posted to view after line index from.</summary>
        public Dictionary<string, object> Event(string name, int view = 1, int from = 0, int timeout = 20000) {
            return Message(view, "{\"event\":\"" + name + "\"", timeout, from)["data"] as Dictionary<string, object>;
        }

        /// <summary>A JSON array of objects from a reply.</summary>
        public static List<Dictionary<string, object>> Items(object array) { return ((System.Collections.IEnumerable)array).Cast<Dictionary<string, object>>().ToList(); }
        public List<Dictionary<string, object>> CallItems(string command, object args = null, int view = 1) { return Items((object)Call(command, args, view)); }

        public bool Exited(int timeout) { return Process.WaitForExit(timeout); }

        public void Dispose() {
            try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(5000); } catch (InvalidOperationException) { }
            foreach (var folder in owned) try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Windows of the X display, found by title with xdotool.</summary>
    public static class Screen {
        public static string Xdotool(string arguments) {
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var process = Process.Start(start)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
        }

        /// <summary>The ids of the windows whose title is exactly title.</summary>
        public static string[] Windows(string title) {
            return Xdotool("search --name .").Split('\n').Where(id => id.Length > 0 && Xdotool("getwindowname " + id).TrimEnd('\n') == title).ToArray();
        }

        public static string WaitWindow(string title, int timeout = 20000) {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (true) {
                var found = Windows(title);
                if (found.Length > 0) return found[0];
                if (DateTime.UtcNow > deadline) throw new TimeoutException("no window " + title);
                Thread.Sleep(200);
            }
        }

        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        /// <summary>Asks the window to close, as a window manager's close button does (WM_DELETE_WINDOW).</summary>
        public static void Close(string id) {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // XClientMessageEvent on 64-bit: type, serial, send_event, display, window, message_type, format, data[5].
            var message = new long[24];
            message[0] = 33; message[4] = long.Parse(id); message[5] = (long)XInternAtom(display, "WM_PROTOCOLS", false); message[6] = 32;
            message[7] = (long)XInternAtom(display, "WM_DELETE_WINDOW", false);
            XSendEvent(display, new IntPtr(long.Parse(id)), false, IntPtr.Zero, message);
            XCloseDisplay(display);
        }

        /// <summary>Types text into the focused box of the window with that title, then presses a key (Enter by default).</summary>
        public static void Answer(string title, string text, string key = "Return") {
            string id = WaitWindow(title);
            Thread.Sleep(600);
            Xdotool("windowfocus " + id);
            if (text != null) {
                string file = Path.GetTempFileName();
                File.WriteAllText(file, text);
                Xdotool("key ctrl+a");
                Xdotool("type --delay 2 --file " + file);
                File.Delete(file);
            }
            Xdotool("key " + key);
        }
    }
}
