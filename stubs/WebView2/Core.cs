// Stand-in for Microsoft.Web.WebView2.Core under Mono, where neither the real control nor its
// Edge browser runs. It renders nothing and runs no script: the page's side is played on
// standard input and output, one line each, so that a person or a test can act as the page.
//   out: N navigate URL STATUS | N message JSON | N boot SCRIPT | N script SCRIPT
//        N response STATUS BYTES SHA256 HEADERS
//   in:  N message JSON | N request URL | N crash KIND [EXITCODE]
// N numbers the views 1, 2, ... in the order they are created in the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, SharedWorker = 2, ServiceWorker = 4, All = -1 }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, UtilityProcessExited, SandboxHelperProcessExited, GpuProcessExited, PpapiPluginProcessExited, PpapiBrokerProcessExited, UnknownProcessExited }
    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory, ProfileDeleted }

    public sealed class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only additionalBrowserArguments is kept here. The real options object also stores the
        /// language, target version, single sign-on flag and scheme registrations it is given.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }
        public string AdditionalBrowserArguments { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public string BrowserVersionString { get { return "stand-in"; } }

        /// <summary>
        /// The browser folder and options are ignored here, and only the user data folder is
        /// created. The real call resolves the runtime from that folder and applies the options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These settings are stored but nothing here reads them, whereas the real control applies
        /// each one to the page.
        /// </summary>
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2PrintSettings
    {
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; } = true;
        /// <summary>Inches.</summary>
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; private set; }
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
        /// <summary>Throws unless the message is a JSON string literal, like the real control.</summary>
        public string TryGetWebMessageAsString()
        {
            var value = new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string;
            if (value == null) throw new ArgumentException("The message is not a string.");
            return value;
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(int status) { HttpStatusCode = status; }
        public int HttpStatusCode { get; private set; }
        public bool IsSuccess { get { return HttpStatusCode == 200; } }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, int exitCode) { ProcessFailedKind = kind; ExitCode = exitCode; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        /// <summary>
        /// Always Crashed here, whereas the real event reports why the process failed.
        /// </summary>
        public CoreWebView2ProcessFailedReason Reason { get { return CoreWebView2ProcessFailedReason.Crashed; } }
        public int ExitCode { get; private set; }
    }

    public sealed class CoreWebView2
    {
        static readonly object sync = new object();
        static readonly Dictionary<int, CoreWebView2> views = new Dictionary<int, CoreWebView2>();
        static int created;
        static TextWriter output;
        readonly Control host;
        readonly int number;
        readonly List<string> filters = new List<string>();
        readonly Dictionary<string, string> mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string pageText = "";

        internal CoreWebView2(Control host, CoreWebView2Environment environment)
        {
            this.host = host;
            Environment = environment;
            Settings = new CoreWebView2Settings();
            lock (sync)
            {
                number = ++created;
                views[number] = this;
                if (output == null)
                {
                    output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                    new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stand-in input" }.Start();
                }
            }
        }

        /// <summary>
        /// Always 0 here; the real control gives the browser process's id.
        /// </summary>
        public uint BrowserProcessId { get { return 0; } }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Environment Environment { get; private set; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// The URI pattern and context are ignored here. Once any filter exists, every navigation
        /// and request line goes to WebResourceRequested, whereas the real control raises the event
        /// only for requests matching a filter's pattern and context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) { filters.Add(uri); }
        /// <summary>
        /// The script is only echoed as a boot line and never runs, and the id is random. The real
        /// control runs the script in every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            Write("boot " + OneLine(script));
            return Task.FromResult(Guid.NewGuid().ToString("N"));
        }
        /// <summary>
        /// The script is echoed and never run, and the result here is always the JSON "null". The
        /// real control returns the script's own result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script)
        {
            Write("script " + OneLine(script));
            return Task.FromResult("null");
        }
        public void PostWebMessageAsJson(string json) { Write("message " + OneLine(json)); }
        /// <summary>
        /// The access kind is ignored here, so Deny still serves files, unlike the real mapping.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { mappings[hostName] = folderPath; }

        /// <summary>Like the real one, navigation runs after the call returns.</summary>
        public void Navigate(string uri)
        {
            host.BeginInvoke(new Action(delegate
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) { Write("navigate " + uri + " cancelled"); return; }
                // Only WebResourceRequested and the folder mappings can answer here. Any other
                // URI, network ones included, gives an empty 404, where the real control would
                // load it.
                var response = Resolve(uri);
                byte[] body = Body(response);
                Source = uri;
                pageText = Encoding.UTF8.GetString(body);
                Write("navigate " + uri + " " + response.StatusCode);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(response.StatusCode));
            }));
        }

        /// <summary>A PDF of the current page's text, its tags removed, in the standard Helvetica font.</summary>
        public Task<bool> PrintToPdfAsync(string path, CoreWebView2PrintSettings settings)
        {
            // Backgrounds and header and footer settings are ignored here, characters above 255
            // print as '?', and lines are cut every 90 characters. The real control prints the
            // rendered page.
            settings = settings ?? new CoreWebView2PrintSettings();
            string text = Regex.Replace(pageText, "<(script|style)[^>]*>.*?</\\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "\n"));
            var lines = new List<string>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                for (int start = 0; start < line.Length; start += 90) lines.Add(line.Substring(start, Math.Min(90, line.Length - start)));
            }
            int width = (int)(settings.PageWidth * 72), height = (int)(settings.PageHeight * 72), perPage = Math.Max(1, (height - 144) / 14);
            var pages = new List<string>();
            for (int first = 0; first == 0 || first < lines.Count; first += perPage)
            {
                var content = new StringBuilder("BT /F1 11 Tf 14 TL 72 " + (height - 72) + " Td\n");
                foreach (string line in lines.Skip(first).Take(perPage))
                    content.Append('(').Append(new string(line.Select(c => c > 255 ? '?' : c).ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                pages.Add(content.Append("ET").ToString());
            }
            var latin1 = Encoding.GetEncoding(28591);
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            foreach (string content in pages)
            {
                objects.Add("<< /Length " + latin1.GetByteCount(content) + " >>\nstream\n" + content + "\nendstream");
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            using (var stream = new MemoryStream())
            {
                Action<string> put = value => { byte[] bytes = latin1.GetBytes(value); stream.Write(bytes, 0, bytes.Length); };
                put("%PDF-1.4\n");
                var offsets = new List<long>();
                for (int i = 0; i < objects.Count; i++) { offsets.Add(stream.Position); put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n"); }
                long xref = stream.Position;
                put("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
                foreach (long offset in offsets) put(offset.ToString("D10") + " 00000 n \n");
                put("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(path, stream.ToArray());
            }
            return Task.FromResult(true);
        }

        internal void Close() { lock (sync) views.Remove(number); }

        CoreWebView2WebResourceResponse Resolve(string uri)
        {
            if (filters.Count > 0)
            {
                var requested = new CoreWebView2WebResourceRequestedEventArgs(uri);
                WebResourceRequested?.Invoke(this, requested);
                if (requested.Response != null) return requested.Response;
            }
            Uri parsed;
            string folder;
            if (Uri.TryCreate(uri, UriKind.Absolute, out parsed) && mappings.TryGetValue(parsed.Host, out folder))
            {
                string file = Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                    return new CoreWebView2WebResourceResponse { Content = File.OpenRead(file), StatusCode = 200, ReasonPhrase = "OK", Headers = "Content-Type: " + MimeMapping(file) };
            }
            return new CoreWebView2WebResourceResponse { Content = new MemoryStream(), StatusCode = 404, ReasonPhrase = "Not found", Headers = "" };
        }

        static string MimeMapping(string file) { return file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "text/html" : "application/octet-stream"; }

        static byte[] Body(CoreWebView2WebResourceResponse response)
        {
            if (response.Content == null) return new byte[0];
            using (var copy = new MemoryStream()) { response.Content.CopyTo(copy); response.Content.Dispose(); return copy.ToArray(); }
        }

        static string OneLine(string text) { return (text ?? "").Replace("\r\n", " | ").Replace('\n', ' ').Replace('\r', ' '); }

        void Write(string line) { lock (sync) output.WriteLine(number + " " + line); }

        static void ReadInput()
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ' }, 3);
                int number;
                CoreWebView2 view = null;
                if (parts.Length < 3 || !int.TryParse(parts[0], out number) || !TryFind(number, out view) || !view.Dispatch(parts[1], parts[2]))
                    Console.Error.WriteLine("webview2 stand-in: dropped: " + line);
            }
        }

        static bool TryFind(int number, out CoreWebView2 view) { lock (sync) return views.TryGetValue(number, out view); }

        bool Dispatch(string verb, string rest)
        {
            Action action;
            // These events fire from input lines here, whereas the real control raises them on a
            // page's postMessage or a failing browser process.
            if (verb == "message") action = () => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, rest));
            else if (verb == "request") action = () =>
            {
                var response = Resolve(rest);
                byte[] body = Body(response);
                string hash;
                using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
                Write("response " + response.StatusCode + " " + body.Length + " " + hash + " " + OneLine(response.Headers));
            };
            else if (verb == "crash")
            {
                string[] words = rest.Split(' ');
                CoreWebView2ProcessFailedKind kind;
                int exitCode = 1;
                if (!Enum.TryParse(words[0], out kind) || words.Length > 1 && !int.TryParse(words[1], out exitCode)) return false;
                action = () => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind, exitCode));
            }
            else return false;
            try { host.BeginInvoke(action); return true; }
            catch (InvalidOperationException) { return false; }
        }
    }
}
