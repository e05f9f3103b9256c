/*
 * Hosts one editor window: a Windows Forms form filled by a WebView2 control that serves a bundled
 * page from a virtual https host and trades JSON messages with it. Startup runs in order: Shown
 * registers window properties and calls Initialize, which warms the startup payload, prepares
 * WebView2 and navigates; the page then sends "hello" and later "ready". Each page message is
 * parsed in MessageReceived and, except speech synthesis, run through Execute while holding the
 * semaphore taken from the application context, so those commands run one at a time. Per-directory
 * file watchers feed a debounce timer that tells the page about outside edits, and closing is
 * negotiated with the page until allowClose is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Inklet
{
    /// <summary>
    /// A window shows documents from the WorkspaceStore it is given and can also receive a document
    /// moved from another window, described by a transfer token and snapshot.
    /// </summary>
    public sealed class InkletWindow : Form
    {
        /// <summary>
        /// Owning application object; supplies the file store, settings, the WebView2 environment,
        /// reading positions, update state and the transfer handshake used when documents move
        /// between windows.
        /// </summary>
        private readonly InkletApplication application;
        public readonly string WindowId;
        /// <summary>
        /// Token of a document transfer this window was created to receive; while it is non-null,
        /// "state" messages are ignored and the startup payload carries it so the page can finish
        /// the handover.
        /// </summary>
        private string incomingToken;
        /// <summary>
        /// Snapshot sent with an incoming transfer; its "documentId" picks the first active
        /// document and its "info" dictionary replaces loading that document from disk.
        /// </summary>
        private Dictionary<string, object> incomingSnapshot;
        /// <summary>
        /// True only while DoDragDrop is running in DragDocument; OnClosing refuses to close the
        /// window during that time.
        /// </summary>
        private bool draggingDocument;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 browser = new Microsoft.Web.WebView2.WinForms.WebView2();
        private ResourcePack resources;
        private readonly FileStore store;
        private readonly WorkspaceStore workspace;
        /// <summary>
        /// Document the window currently shows; set during the first startup payload, changed by
        /// "activateDocument", cleared when that document is closed, and used for the title and for
        /// focus rechecks.
        /// </summary>
        private string activeDocumentId;
        /// <summary>
        /// Guards the one-time choice of the startup document, which either the warm-up task or the
        /// "hello" command performs, whichever runs first.
        /// </summary>
        private bool workspaceReady;
        /// <summary>
        /// Set once "closeWorkspace" has been sent, so repeated close attempts do not ask the page
        /// again until "cancelClose" resets it.
        /// </summary>
        private bool closeRequested;
        private readonly RuntimeDiagnostics diagnostics;
        private readonly string startupFile;
        /// <summary>
        /// Whether any workspace document is unsaved, recomputed on each "state" message and
        /// written into diagnostics records.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Once true, OnClosing lets the close proceed without asking the page.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// True while a save is in progress; the external-change timer postpones itself instead of
        /// notifying the page during that time.
        /// </summary>
        private bool working;
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly HashSet<string> externalChanges = new HashSet<string>();
        /// <summary>
        /// One-shot debounce timer: each queued change restarts it, so notifications go out 450 ms
        /// after the last file event.
        /// </summary>
        private readonly System.Windows.Forms.Timer externalTimer = new System.Windows.Forms.Timer { Interval = 450 };
        /// <summary>
        /// Incremented by every Watch call; queued file events carrying an older number are
        /// dropped, so watchers being replaced cannot report into the new set.
        /// </summary>
        private int watchGeneration;
        private readonly SemaphoreSlim messages;
        /// <summary>
        /// Serializer for page messages, allowing JSON up to 67108864 characters (64 × 1024 × 1024)
        /// and nesting up to 128 levels.
        /// </summary>
        private readonly JavaScriptSerializer messageJson = new JavaScriptSerializer { MaxJsonLength = 67108864, RecursionLimit = 128 };
        /// <summary>
        /// Name of the window property that marks this form as belonging to the current profile,
        /// derived from the profile by ShellIntegration.
        /// </summary>
        private readonly string windowIdentity;
        /// <summary>
        /// Pending open requests, keyed by a fresh GUID; only the id goes to the page and the path
        /// stays here until "openRequested" or "dismissOpen" removes it.
        /// </summary>
        private readonly Dictionary<string, string> openRequests = new Dictionary<string, string>();
        /// <summary>
        /// Handle on which the identity properties were set; kept so they can be removed even after
        /// the handle itself is gone.
        /// </summary>
        private IntPtr registeredWindow;
        /// <summary>
        /// Startup payload built ahead of time; the "hello" command takes it once and clears the
        /// field.
        /// </summary>
        private Task<object> initialHelloTask;
        private bool frontendReady;
        private bool initialized;
        private bool pageFailed;
        private string webViewVersion;
        /// <summary>
        /// Character count and search counters reported by the page, kept only for diagnostics
        /// records.
        /// </summary>
        private int documentLength;
        private bool searchActive;
        private int searchQueryLength;
        private int searchMatchCount;

        /// <summary>
        /// Returns the system DPI, where 96 means 100 % scaling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForSystem();

        public WorkspaceStore Documents { get { return workspace; } }
        /// <summary>
        /// Commands from other windows may be sent here only while the page has reported ready, has
        /// not crashed, and the form still exists.
        /// </summary>
        public bool FrontendReady { get { return frontendReady && !pageFailed && !IsDisposed; } }

        /// <summary>
        /// The transfer token and snapshot are given only when the window is created to receive a
        /// document from another window; otherwise both stay null.
        /// </summary>
        public InkletWindow(InkletApplication context, WorkspaceStore documents, string file, string windowId, string transferToken = null, Dictionary<string, object> transferSnapshot = null)
        {
            application = context;
            WindowId = windowId;
            incomingToken = transferToken;
            incomingSnapshot = transferSnapshot;
            store = context.Store;
            workspace = documents;
            messages = context.Messages;
            diagnostics = new RuntimeDiagnostics(store.DataDirectory);
            startupFile = file;
            windowIdentity = ShellIntegration.Identity(context.Profile);
            Text = "Inklet 墨点";
            // If the DPI call fails the scale stays 1.0 and the logical sizes are used as pixels.
            var dpiScale = 1.0;
            try { dpiScale = GetDpiForSystem() / 96.0; } catch { }
            // 中文界面需要更宽的基准画布；逻辑尺寸会随显示器缩放自动转换为物理像素。
            var workingArea = Screen.PrimaryScreen.WorkingArea;
            // Each dimension is the scaled size capped by the working area; at 150 % on a
            // 1920×1040 working area, width is min(2070, 1820) = 1820 and height min(1320, 920) =
            // 920.
            ClientSize = new Size(Math.Min((int)(1380 * dpiScale), workingArea.Width - 100), Math.Min((int)(880 * dpiScale), workingArea.Height - 120));
            MinimumSize = new Size(Math.Min((int)(820 * dpiScale), workingArea.Width - 100), Math.Min((int)(570 * dpiScale), workingArea.Height - 120));
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(243, 247, 242);
            AutoScaleMode = AutoScaleMode.Dpi;
            var icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inklet.ico");
            if (File.Exists(icon)) Icon = new Icon(icon);
            browser.Dock = DockStyle.Fill;
            browser.DefaultBackgroundColor = BackColor;
            Controls.Add(browser);
            // Properties are set in Shown because the native handle exists by then; they let other
            // processes find this window by profile and by window id.
            Shown += async delegate
            {
                registeredWindow = Handle;
                ShellIntegration.SetProp(registeredWindow, windowIdentity, new IntPtr(1));
                ShellIntegration.SetProp(registeredWindow, "InkletWindow-" + WindowId, new IntPtr(1));
                await Initialize();
            };
            FormClosing += OnClosing;
            // Tick fires once per burst: it stops itself, waits again while a save runs, then
            // sends one "externalChange" per queued id that is still in the workspace.
            externalTimer.Tick += delegate
            {
                externalTimer.Stop();
                if (working)
                {
                    externalTimer.Start();
                    return;
                }
                if (frontendReady && !pageFailed)
                {
                    foreach (var id in externalChanges.ToArray())
                    {
                        var document = workspace.Documents.FirstOrDefault(item => item.Id == id);
                        if (document != null)
                        {
                            Notify("externalChange", new { id, path = document.Path });
                        }
                    }
                }
                // The queue is cleared even when the page is not ready, so changes seen before
                // "ready" are not replayed.
                externalChanges.Clear();
            };
            // Regaining focus queues a recheck of the active document, so edits made while the
            // window was in the background are reported even if no watcher event arrived.
            Activated += delegate
            {
                application.Activated(this);
                if (frontendReady && activeDocumentId != null)
                {
                    QueueExternalChange(watchGeneration, activeDocumentId);
                }
            };
        }
        protected override void WndProc(ref Message message)
        {
            // Only WM_COPYDATA messages carrying this app's tag and an even byte length from 2 to
            // 64002 are accepted, which is at most 32000 UTF-16 characters plus the
            // terminator. Length / 2 - 1 drops the terminator, so 10 bytes give 4 characters.
            if (message.Msg == ShellIntegration.CopyDataMessage && message.LParam != IntPtr.Zero)
            {
                var data = (ShellIntegration.CopyData)Marshal.PtrToStructure(message.LParam, typeof(ShellIntegration.CopyData));
                if (data.Tag == ShellIntegration.MessageTag && data.Data != IntPtr.Zero && data.Length >= 2 && data.Length <= 64002 && data.Length % 2 == 0)
                {
                    // The path is copied out before BeginInvoke, because the sender's buffer is
                    // only valid while this message is being handled.
                    var path = Marshal.PtrToStringUni(data.Data, data.Length / 2 - 1);
                    BeginInvoke(new Action(delegate
                    {
                        application.OpenExternal(path);
                    }));
                    // A result of 1 tells the sending process the path was accepted; other
                    // messages fall through to the default handler.
                    message.Result = new IntPtr(1);
                    return;
                }
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Brings the window forward and, for a non-blank path, records an open request; at most 32
        /// requests are held and extra ones are silently dropped.
        /// </summary>
        public void QueueOpen(string path)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            ShellIntegration.SetForegroundWindow(Handle);
            if (string.IsNullOrWhiteSpace(path)) return;
            if (openRequests.Count >= 32) return;
            var id = Guid.NewGuid().ToString("N");
            openRequests[id] = path;
            // If the page is not ready yet, the "ready" command replays every pending request id.
            if (frontendReady) Notify("openRequest", new { id });
        }
        public void SendEvent(string name, object data = null) { Notify(name, data); }
        public void SelectDocument(string id)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            ShellIntegration.SetForegroundWindow(Handle);
            if (FrontendReady) Notify("selectDocument", new { id });
        }
        public void RefreshWatchers() { Watch(); }

        /// <summary>
        /// Ends a successful incoming transfer: clearing the token lets "state" updates take effect
        /// again, and the page is told the detach is committed.
        /// </summary>
        public void CompleteIncoming()
        {
            incomingToken = null;
            incomingSnapshot = null;
            Notify("detachCommitted", null);
        }
        /// <summary>
        /// Cancels an incoming transfer and removes this window; with a live handle the close is
        /// posted and allowClose lets it pass OnClosing, otherwise the form is disposed here and
        /// the application drops it directly.
        /// </summary>
        public void AbortIncoming()
        {
            incomingToken = null;
            incomingSnapshot = null;
            allowClose = true;
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(Close));
                return;
            }
            if (!IsDisposed) Dispose();
            application.ForgetWindow(this);
        }
        /// <summary>
        /// Disposes the resource pack so its file is no longer held open; later page resource
        /// requests cannot be served from it.
        /// </summary>
        public void ReleaseResourcesForUpdate()
        {
            if (resources != null)
            {
                try { resources.Dispose(); } catch { }
                resources = null;
            }
        }
        /// <summary>
        /// Closes without asking the page: identity properties are removed first so other processes
        /// stop finding this window, and each step swallows its own errors so the rest still runs.
        /// </summary>
        public void ForceCloseForUpdate()
        {
            allowClose = true;
            ReleaseResourcesForUpdate();
            if (registeredWindow != IntPtr.Zero)
            {
                try { ShellIntegration.RemoveProp(registeredWindow, windowIdentity); } catch { }
                try { ShellIntegration.RemoveProp(registeredWindow, "InkletWindow-" + WindowId); } catch { }
                registeredWindow = IntPtr.Zero;
            }
            if (IsHandleCreated && !IsDisposed)
            {
                try { Close(); } catch { }
            }
        }

        /// <summary>
        /// Runs a native drag for a document tab and reports whether it was released outside this
        /// form and where, in screen coordinates; the document must be writable or EnsureWritable
        /// throws first.
        /// </summary>
        private object DragDocument(string id)
        {
            workspace.EnsureWritable(id);
            // If the left button is already up there is nothing to drag, so the result says inside
            // and carries no point.
            if ((MouseButtons & MouseButtons.Left) == 0)
            {
                return new { outside = false };
            }
            var outside = false;
            var point = Cursor.Position;
            // Called repeatedly during the drag; Escape cancels and keeps the start point, while
            // bit 1 of KeyState clear means the left button was released.
            QueryContinueDragEventHandler finish = delegate(object sender, QueryContinueDragEventArgs args)
            {
                if (args.EscapePressed)
                {
                    outside = false;
                    args.Action = DragAction.Cancel;
                    return;
                }
                // DoDragDrop 在鼠标按钮释放后才返回，此处必须记录真实释放坐标。
                if ((args.KeyState & 1) == 0)
                {
                    point = Cursor.Position;
                    // Bounds is the form's outer rectangle on screen, so a release over the title
                    // bar still counts as inside.
                    outside = !Bounds.Contains(point);
                    args.Action = DragAction.Drop;
                }
            };
            draggingDocument = true;
            QueryContinueDrag += finish;
            try
            {
                // DoDragDrop blocks until the drop or cancel, and the handler above sets the
                // result values while it runs.
                DoDragDrop(new DataObject("Inklet.Document", id), DragDropEffects.Move);
            }
            finally
            {
                // The handler is removed and the flag cleared even if the drag throws, so later
                // drags and closing are not affected.
                QueryContinueDrag -= finish;
                draggingDocument = false;
            }
            return new { outside = outside, x = point.X, y = point.Y };
        }
        /// <summary>
        /// Builds the startup payload once on a worker thread and caches the task; the "hello"
        /// command consumes it, and a later "hello" builds a fresh payload inline.
        /// </summary>
        private Task<object> EnsureInitialHelloPayloadAsync()
        {
            if (initialHelloTask == null)
            {
                initialHelloTask = Task.Run(delegate
                {
                    var settings = application.Settings();
                    object info = null;
                    object startupIssue = null;
                    // Startup document order: the transfer snapshot's id, then the startup file,
                    // then the first workspace document, then a new placeholder; with an empty
                    // workspace and no file, placeholder is true and an untitled document is
                    // added.
                    if (!workspaceReady)
                    {
                        workspaceReady = true;
                        if (incomingSnapshot != null)
                        {
                            activeDocumentId = Convert.ToString(incomingSnapshot["documentId"]);
                        }
                        else if (!string.IsNullOrEmpty(startupFile))
                        {
                            // A startup file that cannot be read does not stop startup: the error
                            // becomes startupWarning and selection falls through to the next
                            // choice.
                            try { activeDocumentId = workspace.Add(startupFile).Id; }
                            catch (IOException error) { startupIssue = new { message = error.Message, path = startupFile }; }
                            catch (UnauthorizedAccessException) { startupIssue = new { message = "没有读取此文件的权限。", path = startupFile }; }
                        }
                        if (activeDocumentId == null && workspace.Documents.Length > 0)
                        {
                            activeDocumentId = workspace.Documents[0].Id;
                        }
                        var placeholder = activeDocumentId == null;
                        if (placeholder)
                        {
                            activeDocumentId = workspace.Add(null).Id;
                        }
                        // The snapshot's info is copied into a new dictionary so adding id,
                        // placeholder and reading position does not change the snapshot itself.
                        var values = incomingSnapshot != null
                            ? new Dictionary<string, object>((Dictionary<string, object>)incomingSnapshot["info"])
                            : workspace.Load(activeDocumentId);
                        values["id"] = activeDocumentId;
                        values["placeholder"] = placeholder;
                        object storedPath;
                        var path = values.TryGetValue("path", out storedPath) ? storedPath as string : null;
                        try
                        {
                            // Reading-position lookups that fail are ignored, leaving the key
                            // unset rather than failing the payload.
                            values["readingPosition"] = path == null ? null : (object)application.Reading.Read(path);
                        }
                        catch { }
                        info = values;
                        // Watchers and the forms timer belong to the UI thread.
                        BeginInvoke(new Action(Watch));
                    }
                    // When the document was already chosen by an earlier call, document is null
                    // and only settings, the list and window data are sent.
                    return (object)new
                    {
                        settings = settings,
                        document = info,
                        documents = workspace.List(),
                        session = incomingSnapshot,
                        transfer = incomingToken,
                        workspace = true,
                        multipleWindows = true,
                        windowId = WindowId,
                        recovery = (object)null,
                        startupWarning = startupIssue,
                        appVersion = AutoUpdater.CurrentAppVersion,
                        releasePageUrl = "https://inklet-releases.example/"
                    };
                });
            }
            return initialHelloTask;
        }

        /// <summary>
        /// Prepares WebView2 and navigates to the bundled page; after each await the method stops
        /// if the window is closing, because the form may have been closed while waiting.
        /// </summary>
        private async Task Initialize()
        {
            try
            {
                // Warm startup payload independently from DOM-readiness.
                EnsureInitialHelloPayloadAsync();
                var environment = await application.Environment();
                if (IsDisposed || Disposing || allowClose) return;
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed || Disposing || allowClose) return;
                var view = browser.CoreWebView2;
                try
                {
                    application.RecordBrowserProcessId(view.BrowserProcessId);
                }
                catch { }
                webViewVersion = environment.BrowserVersionString;
                view.Settings.IsStatusBarEnabled = false;
                // Developer tools are enabled only when the application was given a debug port.
                view.Settings.AreDevToolsEnabled = !string.IsNullOrEmpty(application.DebugPort);
                view.Settings.AreBrowserAcceleratorKeysEnabled = false;
                view.Settings.AreDefaultContextMenusEnabled = false;
                view.Settings.IsZoomControlEnabled = false;
                view.Settings.IsPinchZoomEnabled = false;
                view.Settings.AreDefaultScriptDialogsEnabled = false;
                resources = new ResourcePack(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Inklet.resources"));
                // A catch-all filter routes every request, including network URLs, through
                // ResourceRequested.
                view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                view.WebResourceRequested += ResourceRequested;
                view.WebMessageReceived += MessageReceived;
                // Only https navigations to inklet.local are allowed, and after a renderer crash
                // every navigation is cancelled.
                view.NavigationStarting += delegate(object sender, CoreWebView2NavigationStartingEventArgs args)
                {
                    Uri target;
                    if (pageFailed || !Uri.TryCreate(args.Uri, UriKind.Absolute, out target) || target.Host != "inklet.local" || target.Scheme != "https")
                    {
                        args.Cancel = true;
                    }
                };
                // New windows, permission prompts and downloads are all refused inside the page.
                view.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) { args.Handled = true; };
                view.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
                view.DownloadStarting += delegate(object sender, CoreWebView2DownloadStartingEventArgs args) { args.Cancel = true; };
                view.ProcessFailed += ProcessFailed;
                // 启动脚本只从应用设置生成。
                try
                {
                    // Settings are injected before any page script runs, so the page can apply
                    // them without waiting for "hello"; failures leave the page to rely on "hello"
                    // alone.
                    var bootSettings = messageJson.Serialize(application.Settings());
                    await view.AddScriptToExecuteOnDocumentCreatedAsync("window.__INKLET_BOOT_SETTINGS__ = " + bootSettings + ";");
                }
                catch { }
                // Set before Navigate so that Reply can post to the page from its first message
                // onward.
                initialized = true;
                view.Navigate("https://inklet.local/index.html?window=" + WindowId);
            }
            catch (Exception error)
            {
                if (IsDisposed || Disposing || allowClose) return;
                // A window created for a transfer reports the failure to the application so the
                // source window keeps the document; a normal window shows a dialog instead.
                if (incomingToken != null)
                {
                    application.CancelTransfers(this, "新窗口启动失败：" + error.Message);
                }
                else InkletNativeDialog.Show(this, "无法启动 Inklet 墨点", "运行环境", "请确认便携包文件已完整解压，并且当前系统已安装 Microsoft Edge WebView2 Runtime。", "故障详情：" + error.Message, "我知道了", null, null);
            }
        }

        /// <summary>
        /// Serves page requests: inklet.local maps to the resource pack, inklet-files.local to
        /// images beside a document, blob and data URLs are left to WebView2, and anything else is
        /// answered 403.
        /// </summary>
        private void ResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            Uri uri;
            if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out uri)) return;
            if (uri.Scheme == "blob" || uri.Scheme == "data") return;
            if (uri.Host == "inklet.local" && uri.Scheme == "https")
            {
                try
                {
                    // The path is unescaped, so "/assets/a%20b.js" looks up "assets/a b.js" in the
                    // pack.
                    var relative = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
                    string mime;
                    var stream = resources.Open(relative, out mime);
                    if (stream != null)
                    {
                        // Files under assets/ may be cached for a year; every other file, such as
                        // index.html, is fetched fresh each time.
                        var cache = relative.StartsWith("assets/", StringComparison.Ordinal) ? "public, max-age=31536000, immutable" : "no-store";
                        args.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + mime + "\r\nCache-Control: " + cache + "\r\nX-Content-Type-Options: nosniff");
                        return;
                    }
                }
                catch (IOException) { }
                // A missing file or a read error gives an empty 404.
                args.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 404, "Not found", "Content-Type: text/plain");
                return;
            }

            if (uri.Host == "inklet-files.local" && uri.Scheme == "https")
            {
                try
                {
                    var relative = uri.AbsolutePath.TrimStart('/');
                    string documentId;
                    // Two URL forms name an image: "/image?document=ID&path=REL", or "/ID/REL"
                    // where "/abc/img/a.png" gives id "abc" and relative path "img/a.png".
                    if (uri.AbsolutePath == "/image")
                    {
                        var query = System.Web.HttpUtility.ParseQueryString(uri.Query, Encoding.UTF8);
                        documentId = query["document"];
                        relative = query["path"];
                        if (string.IsNullOrEmpty(documentId) || string.IsNullOrEmpty(relative)) throw new IOException("图片请求缺少文档或路径。");
                    }
                    else
                    {
                        var separator = relative.IndexOf('/');
                        // A path with no slash, or one starting with a slash, has no document id
                        // and is rejected.
                        if (separator <= 0) throw new IOException("文档图片缺少身份。");
                        documentId = relative.Substring(0, separator);
                        relative = relative.Substring(separator + 1);
                    }
                    // The document's own store resolves the relative path, so images are looked up
                    // beside that document.
                    var owner = workspace.Store(documentId);
                    var image = owner.ResolveImagePath(relative);
                    var extension = Path.GetExtension(image).ToLowerInvariant();
                    var types = new Dictionary<string, string> { { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".webp", "image/webp" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" }, { ".svg", "image/svg+xml" } };
                    // Only the listed image extensions, existing files and sizes up to 33554432
                    // bytes (32 MiB) are served; anything else becomes a 403.
                    if (!types.ContainsKey(extension) || !File.Exists(image) || new FileInfo(image).Length > 33554432L) throw new IOException();
                    // 读入可索引内存，避免 HTTP 响应流在 HTML img 加载过程中释放。
                    var bytes = File.ReadAllBytes(image);
                    var output = new MemoryStream(bytes, false);
                    args.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(output, 200, "OK", "Content-Type: " + types[extension] + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'");
                }
                catch { args.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Blocked", "Content-Type: text/plain"); }
                return;
            }
            args.Response = browser.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]), 403, "Blocked", "Content-Type: text/plain");
        }

        /// <summary>
        /// Returns fallback when the key is missing or null; other values, such as numbers, are
        /// turned into strings.
        /// </summary>
        private static string StringValue(IDictionary<string, object> values, string key, string fallback = "")
        {
            object value;
            if (!values.TryGetValue(key, out value) || value == null) return fallback;
            return Convert.ToString(value);
        }

        /// <summary>
        /// Only an actual JSON true counts; the string "true" or a number gives false.
        /// </summary>
        private static bool BooleanValue(IDictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value is bool && (bool)value;
        }
        /// <summary>
        /// Parses the value as an integer and clamps it to 0..25165824 (24 × 1024 × 1024); missing,
        /// fractional or too-large values give 0.
        /// </summary>
        private static int CountValue(IDictionary<string, object> values, string key)
        {
            int value;
            if (!int.TryParse(StringValue(values, key, ""), out value)) return 0;
            return Math.Max(0, Math.Min(24 * 1024 * 1024, value));
        }
        /// <summary>
        /// Records the failure kind with counters and flags only, no document text or search terms;
        /// returns false when the log cannot be written so the crash dialog can say so.
        /// </summary>
        private bool RecordDiagnostic(string kind, string reason, int? exitCode)
        {
            try
            {
                diagnostics.Append(new RuntimeDiagnostic { AppVersion = Application.ProductVersion, WebViewVersion = webViewVersion, Kind = kind, Reason = reason, ExitCode = exitCode, Dirty = dirty, DocumentLength = documentLength, SearchActive = searchActive, QueryLength = searchQueryLength, MatchCount = searchMatchCount });
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
        /// <summary>
        /// Every failure is logged, but only an exited renderer or browser process marks the page
        /// as failed, and only the first such exit is handled.
        /// </summary>
        private void ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            var logged = RecordDiagnostic(args.ProcessFailedKind.ToString(), args.Reason.ToString(), args.ExitCode);
            if (args.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited && args.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited) return;
            if (pageFailed) return;
            pageFailed = true;
            frontendReady = false;
            // When transfers were cancelled, this window is not receiving one and it is already
            // allowed to close, no dialog is shown.
            if (application.CancelTransfers(this, "新窗口渲染失败，原文档已保留。") && incomingToken == null && allowClose)
            {
                return;
            }
            InkletNativeDialog.Show(this, "编辑页面进程已异常退出", "草稿保护", "请关闭并重新打开 Inklet 墨点，系统将自动尝试恢复最后已落盘的草稿；最近尚未落盘的输入可能无法恢复。", logged ? "故障日志仅保存在本机（不含正文或查找词）：\n" + diagnostics.LogPath : "本次故障日志未能写入本机目录。", "确定", null, null);
        }

        /// <summary>
        /// Posts a JSON message to the page; once the page has failed or the form is disposed
        /// nothing is sent, and errors from a closing control are swallowed.
        /// </summary>
        private void Reply(object message)
        {
            // 页面崩溃后禁止再触碰 WebView2。
            if (!initialized || IsDisposed || pageFailed) return;
            try
            {
                browser.CoreWebView2.PostWebMessageAsJson(messageJson.Serialize(message));
            }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }

        /// <summary>
        /// Events carry "event" and "data" but no "id", which is how the page tells them apart from
        /// command replies.
        /// </summary>
        private void Notify(string name, object data = null) { Reply(new { @event = name, data = data }); }

        private async void MessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs eventArgs)
        {
            Uri uri;
            if (!Uri.TryCreate(eventArgs.Source, UriKind.Absolute, out uri) || uri.Host != "inklet.local" || uri.Scheme != "https") return;
            object id = null;
            Dictionary<string, object> exchange;
            string command;
            Dictionary<string, object> args;
            try
            {
                exchange = messageJson.Deserialize<Dictionary<string, object>>(eventArgs.WebMessageAsJson);
                id = exchange["id"];
                command = Convert.ToString(exchange["command"]);
                args = exchange.ContainsKey("args") ? (Dictionary<string, object>)exchange["args"] : new Dictionary<string, object>();
            }
            catch (Exception error)
            {
                Reply(new { id = id, error = error.Message });
                return;
            }
            // Speech synthesis runs outside the semaphore, so a slow speech service cannot hold up
            // saves and other commands.
            if (command == "synthesizeSpeech")
            {
                // 外部语音服务可能响应很慢或永久挂起；不得占用单一文件互斥。
                try
                {
                    var text = StringValue(args, "text");
                    var voice = StringValue(args, "voice");
                    var rate = StringValue(args, "rate");
                    var pitch = StringValue(args, "pitch", "+0Hz");
                    var provider = StringValue(args, "provider", "edge");
                    var endpoint = StringValue(args, "endpoint");
                    var model = StringValue(args, "model");
                    var customVoice = StringValue(args, "customVoice");
                    var apiKey = StringValue(args, "apiKey");
                    var result = await Task.Run(delegate { return SpeechService.SynthesizeAsync(text, voice, rate, pitch, provider, endpoint, model, customVoice, apiKey); });
                    Reply(new { id = id, result = result });
                }
                catch (Exception error) { Reply(new { id = id, error = error.Message }); }
                return;
            }
            // All other commands wait for the semaphore; an exception becomes an error reply
            // carrying its message, and the semaphore is released either way.
            await messages.WaitAsync();
            try
            {
                try
                {
                    var result = await Execute(command, args);
                    Reply(new { id = id, result = result });
                }
                catch (Exception error)
                {
                    Reply(new { id = id, error = error.Message });
                }
            }
            finally { messages.Release(); }
        }

        /// <summary>
        /// Dispatches one page command by name; most use args["documentId"], commands that change a
        /// document call EnsureWritable first, disk work runs on worker threads, and an unknown
        /// name throws.
        /// </summary>
        private async Task<object> Execute(string command, Dictionary<string, object> args)
        {
            var documentId = StringValue(args, "documentId");
            if (command == "dragDocument")
            {
                return DragDocument(documentId);
            }
            if (command == "detachDocument")
            {
                // The session is saved before the transfer is prepared, so the receiving window
                // can read it.
                workspace.EnsureWritable(documentId);
                var snapshot = (Dictionary<string, object>)args["snapshot"];
                await Task.Run(delegate { return workspace.SaveSession(documentId, snapshot); });
                Point? dropPoint = null;
                object dropValue;
                // The drop point is used only when both x and y parse as integers; otherwise it
                // stays null.
                if (args.TryGetValue("dropPoint", out dropValue) && dropValue is Dictionary<string, object>)
                {
                    var drop = (Dictionary<string, object>)dropValue;
                    int dropX, dropY;
                    if (int.TryParse(StringValue(drop, "x"), out dropX) && int.TryParse(StringValue(drop, "y"), out dropY))
                    {
                        dropPoint = new Point(dropX, dropY);
                    }
                }
                return application.PrepareTransfer(this, documentId, StringValue(args, "token"), snapshot, dropPoint);
            }
            if (command == "commitDetach") return application.CommitTransfer(this, StringValue(args, "token"));
            if (command == "cancelDetach")
            {
                application.CancelTransfers(this, "窗口移交已取消，原文档已保留。");
                return true;
            }
            if (command == "windowBounds")
            {
                // Returns the page's top-left in screen coordinates with its size, plus the form's
                // outer edges, so the page can map drag positions.
                var position = browser.PointToScreen(Point.Empty);
                return new { x = position.X, y = position.Y, width = browser.ClientSize.Width, height = browser.ClientSize.Height, left = Bounds.Left, top = Bounds.Top, right = Bounds.Right, bottom = Bounds.Bottom };
            }
            if (command == "workspaceList") return workspace.List();
            if (command == "readReadingPosition")
            {
                return await Task.Run(delegate { return application.Reading.Read(workspace.Get(documentId).Path); });
            }
            if (command == "saveReadingPosition")
            {
                object position;
                if (!args.TryGetValue("position", out position)) throw new ArgumentException("Reading position is required.");
                // The dictionary is turned into a ReadingPosition by serializing and deserializing
                // it, and its path is then replaced with the document's own path.
                var point = store.Json.Deserialize<ReadingPosition>(store.Json.Serialize(position));
                point.Path = workspace.Get(documentId).Path;
                await Task.Run(delegate { application.Reading.Record(point); });
                return true;
            }
            if (command == "loadDocument")
            {
                var values = await Task.Run(delegate
                {
                    var loaded = workspace.Load(documentId);
                    object storedPath;
                    var path = loaded.TryGetValue("path", out storedPath) ? storedPath as string : null;
                    try
                    {
                        loaded["readingPosition"] = path == null ? null : (object)application.Reading.Read(path);
                    }
                    catch { }
                    return loaded;
                });
                // Watchers are rebuilt so the loaded document's directory is covered.
                Watch();
                return values;
            }
            if (command == "activateDocument")
            {
                // Get runs first so an unknown id fails before the active document changes.
                workspace.Get(documentId);
                activeDocumentId = documentId;
                return true;
            }
            if (command == "storeSession")
            {
                return await Task.Run(delegate { return workspace.SaveSession(documentId, (Dictionary<string, object>)args["snapshot"]); });
            }
            if (command == "readSession")
            {
                return await Task.Run(delegate { return workspace.ReadSession(documentId); });
            }
            if (command == "releaseDocument")
            {
                workspace.Store(documentId).ReleaseRecoveryCache();
                return true;
            }
            if (command == "closeDocuments")
            {
                var ids = ((System.Collections.IEnumerable)args["ids"]).Cast<object>().Select(Convert.ToString).ToArray();
                workspace.Close(ids, BooleanValue(args, "discard"));
                // If the active document was among those closed, no document is active until the
                // page activates another.
                if (ids.Contains(activeDocumentId)) activeDocumentId = null;
                Watch();
                return true;
            }
            if (command == "finishClose")
            {
                // Refuses while any document is unsaved; otherwise closes all documents and posts
                // Close, which runs after this reply has been sent.
                if (workspace.Documents.Any(item => item.Dirty)) throw new IOException("仍有未保存文档，未退出。");
                workspace.Close(workspace.Documents.Select(item => item.Id).ToArray(), false);
                allowClose = true;
                BeginInvoke(new Action(Close));
                return true;
            }
            if (command == "cancelClose")
            {
                // Lets a later close attempt ask the page again.
                closeRequested = false;
                return true;
            }
            // Marks the page ready, completes the incoming handshake if this window awaits a
            // transfer, and replays every pending open request.
            if (command == "ready")
            {
                frontendReady = true;
                if (incomingToken != null)
                {
                    application.TransferReady(this, incomingToken);
                }
                foreach (var key in openRequests.Keys)
                {
                    Notify("openRequest", new { id = key });
                }
                application.ScheduleStartupUpdateProbe(this);
                return true;
            }
            if (command == "dismissOpen") { openRequests.Remove(StringValue(args, "id")); return true; }
            if (command == "history") return store.History.Read();
            if (command == "openHistory")
            {
                // A history entry whose file is gone returns the missing path instead of an error.
                try { return application.OpenPaths(this, new[] { store.History.Resolve(StringValue(args, "id")) }); }
                catch (FileNotFoundException error) { return new { missing = true, path = error.FileName }; }
            }
            if (command == "openRequested")
            {
                var requestId = StringValue(args, "id");
                string openedPath;
                // Each request id works once: it is removed before opening, and an unknown or
                // already used id throws.
                if (!openRequests.TryGetValue(requestId, out openedPath))
                {
                    throw new IOException("打开请求已失效，请重新选择文件。");
                }
                openRequests.Remove(requestId);
                return application.OpenPaths(this, new[] { openedPath });
            }
            if (command == "registerDefault")
            {
                // Registers file associations for the current user, tells the shell they changed,
                // and opens the system's default-apps settings.
                ShellIntegration.Register(Registry.CurrentUser, Application.ExecutablePath);
                ShellIntegration.NotifyAssociationChange();
                Process.Start(new ProcessStartInfo(ShellIntegration.DefaultAppsUri) { UseShellExecute = true });
                return true;
            }
            if (command == "hello")
            {
                // The warmed payload is used once; it still holds the startup document choice made
                // on the worker thread.
                if (initialHelloTask != null)
                {
                    var warmed = initialHelloTask;
                    initialHelloTask = null;
                    return await warmed;
                }
                var settings = application.Settings();
                object info = null;
                object startupIssue = null;
                // Same startup choice as the warm-up task, done inline when no warmed payload is
                // waiting.
                if (!workspaceReady)
                {
                    workspaceReady = true;
                    if (incomingSnapshot != null)
                    {
                        activeDocumentId = Convert.ToString(incomingSnapshot["documentId"]);
                    }
                    else if (!string.IsNullOrEmpty(startupFile))
                    {
                        try { activeDocumentId = workspace.Add(startupFile).Id; }
                        catch (IOException error) { startupIssue = new { message = error.Message, path = startupFile }; }
                        catch (UnauthorizedAccessException) { startupIssue = new { message = "没有读取此文件的权限。", path = startupFile }; }
                    }
                    if (activeDocumentId == null && workspace.Documents.Length > 0)
                    {
                        activeDocumentId = workspace.Documents[0].Id;
                    }
                    var placeholder = activeDocumentId == null;
                    if (placeholder)
                    {
                        activeDocumentId = workspace.Add(null).Id;
                    }
                    var values = incomingSnapshot != null
                        ? new Dictionary<string, object>((Dictionary<string, object>)incomingSnapshot["info"])
                        : await Task.Run(delegate { return workspace.Load(activeDocumentId); });
                    values["id"] = activeDocumentId;
                    values["placeholder"] = placeholder;
                    object storedPath;
                    var path = values.TryGetValue("path", out storedPath) ? storedPath as string : null;
                    try
                    {
                        values["readingPosition"] = path == null ? null : (object)application.Reading.Read(path);
                    }
                    catch { }
                    info = values;
                    Watch();
                }
                return new
                {
                    settings = settings,
                    document = info,
                    documents = workspace.List(),
                    session = incomingSnapshot,
                    transfer = incomingToken,
                    workspace = true,
                    multipleWindows = true,
                    windowId = WindowId,
                    recovery = (object)null,
                    startupWarning = startupIssue,
                    appVersion = AutoUpdater.CurrentAppVersion,
                    releasePageUrl = "https://inklet-releases.example/"
                };
            }
            if (command == "settings") { application.SaveSettings(args, this); return true; }
            if (command == "state")
            {
                // While an incoming transfer is pending, state reports are accepted but ignored.
                if (incomingToken != null) return true;
                var dirtyValue = BooleanValue(args, "dirty");
                // Unknown ids are not marked, but the overall dirty flag is still recomputed from
                // every document.
                if (!string.IsNullOrEmpty(documentId) && workspace.Documents.Any(item => item.Id == documentId))
                {
                    workspace.MarkDirty(documentId, dirtyValue);
                }
                dirty = workspace.Documents.Any(item => item.Dirty);
                documentLength = CountValue(args, "characters");
                if (documentId == activeDocumentId)
                {
                    // Only the active document sets the title, for example "* notes.md - Inklet
                    // 墨点" when it has unsaved changes.
                    Text = (dirtyValue ? "* " : "") + StringValue(args, "name", "未命名.md") + " - Inklet 墨点";
                }
                return true;
            }
            if (command == "searchState")
            {
                searchActive = BooleanValue(args, "active");
                searchQueryLength = CountValue(args, "queryLength");
                searchMatchCount = CountValue(args, "matches");
                if (BooleanValue(args, "failed"))
                {
                    // A failed search worker is logged with the current counters.
                    RecordDiagnostic("SearchWorkerFailed", "WorkerError", null);
                }
                return true;
            }
            if (command == "draft")
            {
                workspace.EnsureWritable(documentId);
                // Stores a full recovery copy of the draft and marks the document unsaved; the
                // reply echoes the page's revision so it can match the acknowledgement.
                await Task.Run(delegate { workspace.Store(documentId).SaveRecovery(args); });
                workspace.MarkDirty(documentId, true);
                return new { persisted = true, documentId = documentId, revision = args["revision"] };
            }
            if (command == "draftDelta")
            {
                workspace.EnsureWritable(documentId);
                // Appends only the changed part to the recovery data; the reply comes from the
                // document store.
                var result = await Task.Run(delegate { return workspace.Store(documentId).AppendRecovery(args); });
                workspace.MarkDirty(documentId, true);
                return result;
            }
            if (command == "new")
            {
                var document = workspace.Add(null);
                var values = workspace.Load(document.Id);
                // The page decides whether the new document counts as a placeholder.
                values["placeholder"] = BooleanValue(args, "placeholder");
                return values;
            }
            if (command == "recover")
            {
                workspace.EnsureWritable(documentId);
                workspace.Store(documentId).Recover(args);
                // The arguments are returned with the recovered document's current path, so the
                // page learns where it now lives.
                args["path"] = workspace.Store(documentId).CurrentPath;
                Watch();
                return args;
            }
            if (command == "open")
            {
                using (var dialog = new OpenFileDialog
                {
                    Title = "打开 Markdown",
                    Filter = "Markdown 文档|*.md;*.markdown;*.txt|所有文件|*.*",
                    CheckFileExists = true,
                    Multiselect = true
                })
                    return dialog.ShowDialog(this) == DialogResult.OK ? application.OpenPaths(this, dialog.FileNames) : (object)null;
            }
            if (command == "save")
            {
                workspace.EnsureWritable(documentId);
                // The flag keeps the external-change timer waiting while the file is written.
                working = true;
                try
                {
                    var cache = workspace.Store(documentId);
                    var path = cache.CurrentPath;
                    // An unsaved document or an explicit "Save as" asks for a path; cancelling
                    // that dialog returns null and saves nothing.
                    if (path == null || BooleanValue(args, "saveAs"))
                    {
                        using (var dialog = new SaveFileDialog
                        {
                            Title = "保存 Markdown",
                            Filter = "Markdown 文档|*.md",
                            FileName = StringValue(args, "name", "未命名.md"),
                            DefaultExt = "md",
                            AddExtension = true,
                            OverwritePrompt = true
                        })
                        {
                            if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                            path = dialog.FileName;
                        }
                    }
                    var annotations = args.ContainsKey("annotations") ? (Dictionary<string, object>)args["annotations"] : new Dictionary<string, object>();
                    // Names of resources the text still uses are passed to Save together with the
                    // annotations.
                    var usedResources = args.ContainsKey("resources") ? ((System.Collections.IEnumerable)args["resources"]).Cast<object>().Select(Convert.ToString).ToArray() : new string[0];
                    var saved = await Task.Run(delegate { return workspace.Save(documentId, path, StringValue(args, "text"), annotations, usedResources); });
                    // Watchers are rebuilt because the document may now live at a new path or
                    // directory.
                    Watch();
                    return saved;
                }
                finally
                {
                    // Reset even when the save fails, so external-change notifications resume.
                    working = false;
                }
            }
            if (command == "importImage")
            {
                workspace.EnsureWritable(documentId);
                return workspace.Store(documentId).ImportImage(StringValue(args, "data"), StringValue(args, "mime"), StringValue(args, "folderMode"));
            }
            if (command == "readAsset")
            {
                return workspace.Store(documentId).ReadImage(StringValue(args, "path"));
            }
            if (command == "readExternal") return await Task.Run(delegate { return workspace.Store(documentId).ReadExternal(StringValue(args, "path")); });
            if (command == "acceptExternal")
            {
                workspace.EnsureWritable(documentId);
                var accepted = workspace.Store(documentId).AcceptExternal(StringValue(args, "path"), StringValue(args, "stamp"));
                // Taking the outside version marks the document saved only when the store accepts
                // it.
                if (accepted) workspace.MarkDirty(documentId, false);
                return accepted;
            }
            if (command == "export") return await ExportService.Export(this, browser, workspace.Store(documentId), args);
            if (command == "checkUpdate")
            {
                var manual = BooleanValue(args, "manual");
                var customUrl = StringValue(args, "manifestUrl", null);
                // A manual check is given 5500 and an automatic one 4500 as the limit value; any
                // manifest found is kept for applyUpdate.
                var manifest = await Task.Run(delegate { return AutoUpdater.CheckForUpdate(AutoUpdater.CurrentAppVersion, customUrl, manual ? 5500 : 4500); });
                if (manifest != null)
                {
                    application.PendingUpdate = manifest;
                }
                return new { hasUpdate = manifest != null, currentVersion = AutoUpdater.CurrentAppVersion, releasePageUrl = "https://inklet-releases.example/", manifest = manifest != null ? (object)manifest.ToDictionary(AutoUpdater.CurrentAppVersion) : null };
            }
            if (command == "applyUpdate")
            {
                var customUrl = StringValue(args, "manifestUrl", null);
                var skipRelaunch = BooleanValue(args, "skipRelaunch");
                var targetManifest = application.PendingUpdate;
                // The kept manifest is reused unless none exists or the page names its own
                // manifest address.
                if (targetManifest == null || !string.IsNullOrEmpty(customUrl))
                {
                    targetManifest = await Task.Run(delegate { return AutoUpdater.CheckForUpdate(AutoUpdater.CurrentAppVersion, customUrl, 5500); });
                }
                if (targetManifest == null)
                {
                    return new { ok = false, error = "未获取到有效的新版更新清单，请点击前往官方发布页手动下载。", releasePageUrl = "https://inklet-releases.example/" };
                }
                var updateError = "";
                var exePath = Application.ExecutablePath;
                // Progress arrives on the worker thread and is posted to the form's thread before
                // reaching the page.
                Action<string, int> progress = delegate(string stageText, int pct)
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try
                        {
                            BeginInvoke(new Action(delegate
                            {
                                if (!IsDisposed) Notify("updateProgress", new { stage = stageText, percent = pct });
                            }));
                        }
                        catch { }
                    }
                };
                // Freeing resources runs synchronously on the form's thread when possible, so open
                // files are released before the updater replaces them.
                Action release = delegate
                {
                    if (!IsDisposed && IsHandleCreated)
                    {
                        try { Invoke(new Action(application.ReleaseAllResourcesForUpdate)); }
                        catch { application.ReleaseAllResourcesForUpdate(); }
                    }
                    else application.ReleaseAllResourcesForUpdate();
                };
                var applied = await Task.Run(delegate { return AutoUpdater.DownloadVerifyAndApplyUpdate(targetManifest, exePath, false, progress, release, out updateError); });
                if (!applied)
                {
                    // On failure the page gets the error text and the manifest's own page when it
                    // has one.
                    return new { ok = false, error = updateError, releasePageUrl = string.IsNullOrEmpty(targetManifest.WebUrl) ? "https://inklet-releases.example/" : targetManifest.WebUrl };
                }
                if (!skipRelaunch) application.RelaunchAfterSelfUpdate();
                return new { ok = true, updatedVersion = targetManifest.LatestVersion, relaunching = !skipRelaunch };
            }
            if (command == "external")
            {
                Uri target;
                // Only absolute http and https links are opened, in the system's default handler.
                if (!Uri.TryCreate(StringValue(args, "url"), UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "http")) throw new IOException("不支持的链接。");
                Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            throw new IOException("未知的本地操作。");
        }

        /// <summary>
        /// Called from watcher threads and on focus; it posts to the form's thread, drops events
        /// from older watcher sets, and restarts the timer so three events 100 ms apart give one
        /// notification 450 ms after the last.
        /// </summary>
        private void QueueExternalChange(int generation, string documentId)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    if (IsDisposed || generation != watchGeneration) return;
                    externalChanges.Add(documentId);
                    externalTimer.Stop();
                    externalTimer.Start();
                }));
            }
            catch (InvalidOperationException) { /* 关闭竞态：窗口句柄已销毁。 */ }
        }

        /// <summary>
        /// Replaces all watchers with one per directory that holds a saved document, grouping paths
        /// without regard to case.
        /// </summary>
        private void Watch()
        {
            // Events from watchers made earlier still carry the old generation and are dropped
            // once this runs.
            var generation = ++watchGeneration;
            // Ids queued before this call, e.g. while a save ran, are still reported.
            if (externalChanges.Count == 0) externalTimer.Stop();
            foreach (var watcher in watchers) watcher.Dispose();
            watchers.Clear();
            foreach (var group in workspace.Documents.Where(item => item.Path != null).GroupBy(item => Path.GetDirectoryName(item.Path), StringComparer.OrdinalIgnoreCase))
            {
                // A directory that does not exist is skipped, so documents in it get no change
                // events until the next rebuild.
                if (!Directory.Exists(group.Key)) continue;
                // The documents are captured now; files added later are covered only after Watch
                // runs again.
                var entries = group.ToArray();
                var watcher = new FileSystemWatcher(group.Key)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                FileSystemEventHandler pathChanged = delegate(object sender, FileSystemEventArgs args)
                {
                    foreach (var item in entries.Where(candidate => string.Equals(candidate.Path, args.FullPath, StringComparison.OrdinalIgnoreCase))) QueueExternalChange(generation, item.Id);
                };
                watcher.Changed += pathChanged;
                watcher.Deleted += pathChanged;
                watcher.Created += pathChanged;
                watcher.Renamed += delegate(object sender, RenamedEventArgs args)
                {
                    // A rename matches either the old or the new path, so moving a document away
                    // or replacing it both get reported.
                    foreach (var item in entries.Where(candidate => string.Equals(candidate.Path, args.FullPath, StringComparison.OrdinalIgnoreCase) || string.Equals(candidate.Path, args.OldFullPath, StringComparison.OrdinalIgnoreCase))) QueueExternalChange(generation, item.Id);
                };
                // 缓冲区溢出时保守地提示所有受影响文档，而不是假设未丢事件。
                watcher.Error += delegate(object sender, ErrorEventArgs args)
                {
                    foreach (var item in entries) QueueExternalChange(generation, item.Id);
                };
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
        }
        /// <summary>
        /// Close order: refuse during a native drag, let a pending transfer decide, close at once
        /// when allowed or when the page cannot answer, and otherwise cancel and ask the page to
        /// close its documents.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs args)
        {
            if (draggingDocument)
            {
                // 须在放开鼠标后原生拖放完成；此时不得回收 WebView2。
                args.Cancel = true;
                return;
            }
            if (application.CancelTransfers(this, "窗口关闭操作取消了文档移交，原文档已保留。"))
            {
                // When transfers were cancelled, the window closes only if allowClose was already
                // set.
                args.Cancel = !allowClose;
                return;
            }
            // A crashed or not-yet-ready page cannot answer closeWorkspace, so the window closes
            // without asking.
            if (allowClose || pageFailed || !frontendReady) return;
            args.Cancel = true;
            if (closeRequested) return;
            closeRequested = true;
            Notify("closeWorkspace", null);
        }
        /// <summary>
        /// Removes the identity properties so other processes stop finding this window, then
        /// disposes watchers, timer, browser and resource pack.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (registeredWindow != IntPtr.Zero) ShellIntegration.RemoveProp(registeredWindow, windowIdentity);
                if (registeredWindow != IntPtr.Zero) ShellIntegration.RemoveProp(registeredWindow, "InkletWindow-" + WindowId);
                foreach (var watcher in watchers) watcher.Dispose();
                externalTimer.Dispose();
                browser.Dispose();
                if (resources != null) resources.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
