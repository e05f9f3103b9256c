/*
 * Runs one profile across several windows. The constructor starts the shared WebView2 environment,
 * opens the profile stores, loads settings.json, shows the first window and then cleans up in the
 * background. Settings are written atomically and pushed to the other windows. A document moves
 * between windows in three steps: PrepareTransfer stages the move into a hidden new window,
 * TransferReady tells the source, and CommitTransfer finishes it. A 45-second timer or a closing
 * window cancels the move instead. Opening paths, the one-time startup update probe and the
 * relaunch after a self-update are also handled here.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Inklet {
    // One profile can live in several windows. Each window owns a frontend and
    // bridge, while this application context owns global settings and profile IO.
    public sealed class InkletApplication : ApplicationContext {
        public readonly FileStore Store;
        public readonly WorkspaceStore Workspace;
        public readonly ReadingHistory Reading;
        public readonly string Profile,DebugPort;
        /// <summary>
        /// A single-permit semaphore, so at most one holder enters at a time.
        /// </summary>
        public readonly SemaphoreSlim Messages=new SemaphoreSlim(1,1);
        /// <summary>
        /// Set from a background thread by the startup probe once an update manifest is found.
        /// </summary>
        public UpdateManifestInfo PendingUpdate;
        /// <summary>
        /// Makes ScheduleStartupUpdateProbe act at most once per application context.
        /// </summary>
        bool startupUpdateProbed;
        readonly string settingsPath;
        readonly List<InkletWindow> windows=new List<InkletWindow>();
        InkletWindow activeWindow;
        Dictionary<string,object> settings=new Dictionary<string,object>();
        /// <summary>
        /// In-flight document moves between windows, keyed by their transfer token; an entry exists
        /// only between staging and commit or cancel.
        /// </summary>
        readonly Dictionary<string,WindowTransfer> transfers=new Dictionary<string,WindowTransfer>();
        /// <summary>
        /// The cached creation task, so every window awaits the same environment and user-data
        /// folder.
        /// </summary>
        Task<CoreWebView2Environment> environment;
        /// <summary>
        /// Zero means no browser process has been recorded, or it has already been waited for.
        /// </summary>
        int browserProcessId;
        public InkletApplication(string profile,string file,string port,bool isDefaultProfile=false) {
            // Environment() runs first so WebView2 environment creation is under way while the
            // stores and settings load.
            Profile=profile;DebugPort=port;Environment();
            // 预热资源包：在后台线程提前打开归档，首个资源请求不必同步建归档。
            {
                string resourceArchive=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Inklet.resources");
                Task.Run(()=>ResourcePack.WarmUp(resourceArchive));
            }
            Store=new FileStore(profile,null,false,null);Reading=new ReadingHistory(profile);
            Workspace=new WorkspaceStore(Store);
            Workspace.ImportLegacyRecovery();
            settingsPath=Path.Combine(profile,"settings.json");
            // Any of the caught read or parse failures leaves settings as the empty dictionary. A
            // file that deserializes to null also keeps the empty one.
            if(File.Exists(settingsPath)){try{settings=Store.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(settingsPath))??settings;}catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}catch(InvalidOperationException){}}
            // Only this first window claims recovered workspace state; later windows are created
            // with claimRecovery false.
            CreateWindow(file,true);
            // 更新备份清理与孤儿文件清理不参与启动关键路径：全放后台线程，
            // 让第一个窗口尽快完成绘制。
            string baseDir=AppDomain.CurrentDomain.BaseDirectory,exePath=Application.ExecutablePath;
            // Each cleanup step has its own try, so one failure does not skip the steps after it.
            Task.Run(()=>{
                try{AutoUpdater.CleanupStaleUpdateBackups(baseDir);}catch{}
                try{Store.CleanupOrphanDrafts();}catch{}
                try{Workspace.CleanupOrphanFolders();}catch{}
                // 注册表自愈：仅默认配置文件修复与当前 exe 路径不符的注册。
                // 非默认配置绝不改写 HKCU 注册表，以免把自己晋升为默认。
                if(isDefaultProfile){
                    try{if(ShellIntegration.RefreshRegistration(Registry.CurrentUser,exePath))ShellIntegration.NotifyAssociationChange();}catch{}
                }
            });
        }
        /// <summary>
        /// The first call creates the environment and later calls return the same task. The
        /// debugging flags are appended only when DebugPort is set, and they bind the port to the
        /// loopback address.
        /// </summary>
        public Task<CoreWebView2Environment> Environment(){
            if(environment==null){
                CoreWebView2EnvironmentOptions options=new CoreWebView2EnvironmentOptions(null,null,null,false,null);
                // 停用 WebView2 渲染进程的原生无障碍树及相关特性，
                // 以减少滚动与光标移动时渲染主线程的开销。
                options.AdditionalBrowserArguments="--disable-renderer-accessibility --disable-features=AccessibilityBlockFlowIterator,AccessibilityPruneRedundantInlineConnectivity"+(string.IsNullOrEmpty(DebugPort)?"":" --remote-debugging-port="+DebugPort+" --remote-debugging-address=127.0.0.1");
                environment=CoreWebView2Environment.CreateAsync(null,Path.Combine(Profile,"webview"),options);
            }return environment;
        }
        /// <summary>
        /// Returns a shallow copy, so callers cannot add or remove entries in the stored settings.
        /// </summary>
        public object Settings(){return new Dictionary<string,object>(settings);}
        /// <summary>
        /// Defaults to false: a missing or non-boolean value counts as off.
        /// </summary>
        public bool SeparateWindows{get{object v;return settings.TryGetValue("separateWindows",out v)&&v is bool&&(bool)v;}}
        /// <summary>
        /// Defaults to true: only an explicit boolean false turns the check off.
        /// </summary>
        public bool AutoCheckUpdateEnabled{get{object v;return !settings.TryGetValue("autoCheckUpdate",out v)||!(v is bool)||(bool)v;}}
        public void ReleaseAllResourcesForUpdate(){foreach(InkletWindow window in windows.ToArray())window.ReleaseResourcesForUpdate();}
        public void ScheduleStartupUpdateProbe(InkletWindow targetWindow){
            if(startupUpdateProbed)return;startupUpdateProbed=true;
            // 用户关闭了「启动时检查更新」时绝不主动联网探测。
            if(!AutoCheckUpdateEnabled)return;
            string customManifest=System.Environment.GetEnvironmentVariable("INKLET_UPDATE_MANIFEST_URL"),probe=System.Environment.GetEnvironmentVariable("INKLET_ENABLE_UPDATE_PROBE");
            // When a debug port is set, probing is skipped unless a custom manifest URL is given
            // or the probe variable is exactly "1".
            if(!string.IsNullOrEmpty(DebugPort)&&string.IsNullOrEmpty(customManifest)&&probe!="1")return;
            Task.Run(()=>{
                // The delay is 900 ms by default and 120 ms when a custom manifest is configured.
                Thread.Sleep(string.IsNullOrEmpty(customManifest)?900:120);
                UpdateManifestInfo found=AutoUpdater.CheckForUpdate(null,null,4500);
                if(found==null)return;
                PendingUpdate=found;
                // Prefers the window that asked for the probe while it is still alive, and
                // otherwise falls back to the window last activated.
                InkletWindow recipient=targetWindow!=null&&!targetWindow.IsDisposed?targetWindow:activeWindow;
                if(recipient==null||recipient.IsDisposed||!recipient.IsHandleCreated)return;
                // BeginInvoke moves the event onto the window's UI thread. The disposal check is
                // repeated there because the window may close while the call is queued. A failure
                // to post is ignored.
                try{recipient.BeginInvoke(new Action(()=>{
                    if(recipient.IsDisposed)return;
                    recipient.SendEvent("updateAvailable",new{
                        hasUpdate=true,autoPopup=true,currentVersion=AutoUpdater.CurrentAppVersion,releasePageUrl="https://inklet.example/",
                        manifest=found.ToDictionary(AutoUpdater.CurrentAppVersion)
                    });
                }));}catch{}
            });
        }
        /// <summary>
        /// The 180 ms Forms timer defers the shutdown to a later pass of the UI message loop.
        /// Stopping and disposing the timer on its first tick makes the work run once.
        /// </summary>
        public void RelaunchAfterSelfUpdate(){
            System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();timer.Interval=180;
            timer.Tick+=delegate(object sender,EventArgs args){
                timer.Stop();timer.Dispose();
                foreach(InkletWindow window in windows.ToArray())window.ForceCloseForUpdate();
                // The single-instance mutex is released before the new process starts, so the
                // relaunched instance can take it.
                Program.ReleaseSingleInstanceMutex();
                try{
                    string exePath=Application.ExecutablePath;
                    string defaultProfile=Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"Inklet");
                    // The profile argument is added only when the profile differs,
                    // case-insensitively, from the default folder under LocalApplicationData.
                    string launchArgs=string.Equals(Profile,defaultProfile,StringComparison.OrdinalIgnoreCase)?"--relaunch-from-update":"--relaunch-from-update --profile \""+Profile+"\"";
                    Process.Start(new ProcessStartInfo{FileName=exePath,Arguments=launchArgs,WorkingDirectory=Path.GetDirectoryName(exePath)??"",UseShellExecute=true});
                }catch{}
                // The message loop ends even if starting the new process failed.
                ExitThread();
            };timer.Start();
        }
        public void SaveSettings(Dictionary<string,object> values,InkletWindow source){
            // The documentId key is never persisted or broadcast.
            Dictionary<string,object> safe=new Dictionary<string,object>(values);safe.Remove("documentId");
            // The in-memory settings are replaced only after the atomic write returns, so a failed
            // write throws and leaves the old settings in place.
            FileStore.AtomicWrite(settingsPath,Encoding.UTF8.GetBytes(Store.Json.Serialize(safe)),false);settings=safe;
            // 各窗口共享设置：广播给其余已就绪的窗口；
            // 尚未就绪的窗口会在载入时自行读取本次写入。
            foreach(InkletWindow o in windows.Where(delegate(InkletWindow window){return window!=source&&window.FrontendReady;}))o.SendEvent("settingsChanged",Settings());
        }
        public void Activated(InkletWindow window){if(!window.IsDisposed)activeWindow=window;}
        /// <summary>
        /// A zero pid is ignored so it cannot overwrite a recorded id.
        /// </summary>
        public void RecordBrowserProcessId(uint pid){if(pid>0)browserProcessId=(int)pid;}
        public void WaitForBrowserShutdown(){
            // Give the WebView2 browser process time to finish writing its
            // profile before process teardown.
            if(browserProcessId<=0)return;
            try{
                using(Process browser=Process.GetProcessById(browserProcessId)){
                    // The wait is 1500 ms normally and 400 ms when debugging. A process that has
                    // already exited makes GetProcessById throw, which the outer catch absorbs.
                    if(!browser.WaitForExit(string.IsNullOrEmpty(DebugPort)?1500:400)){
                        // Only in debug mode is a lingering browser process killed,
                        // so it cannot block the next debugging session.
                        if(!string.IsNullOrEmpty(DebugPort))
                            try{browser.Kill();browser.WaitForExit(500);}catch{}
                    }
                }
            }catch{}
            // Resetting the id makes a second call return at once.
            browserProcessId=0;
        }
        public void ForgetWindow(InkletWindow window){
            windows.Remove(window);
            // If the active window is the one removed, the most recently created remaining window
            // becomes active, or null when none is left.
            if(activeWindow==window)activeWindow=windows.LastOrDefault();
            // Closing the final window ends the process.
            if(windows.Count==0)ExitThread();
        }
        public InkletWindow CreateWindow(string file,bool claimRecovery=false,string transferToken=null,Dictionary<string,object> snapshot=null){
            // The fresh 32-hex-digit id scopes this window's share of the workspace.
            string id=Guid.NewGuid().ToString("N");
            WorkspaceStore scoped=Workspace.ForWindow(id);
            if(claimRecovery)scoped.ClaimRecovered();
            InkletWindow window=new InkletWindow(this,scoped,file,id,transferToken,snapshot);
            windows.Add(window);
            // A closing window cancels its pending transfers and is forgotten.
            window.FormClosed+=delegate(object sender,FormClosedEventArgs args){CancelTransfers(window,"窗口已关闭，文档移交已取消。");ForgetWindow(window);};
            if(activeWindow!=null){
                Rectangle work=Screen.FromControl(activeWindow).WorkingArea;window.StartPosition=FormStartPosition.Manual;
                // The new window cascades 36 px down and right from the active window, clamped to
                // the working area. Example: active Left=1800, Width=800, work area right edge
                // 1920 gives min(1836,1120)=1120, so the window stays fully visible.
                window.Location=new Point(Math.Max(work.Left,Math.Min(activeWindow.Left+36,work.Right-window.Width)),Math.Max(work.Top,Math.Min(activeWindow.Top+36,work.Bottom-window.Height)));
            }
            // Transfer targets stay hidden here; PrepareTransfer positions them and then shows
            // them.
            if(transferToken==null)window.Show();
            return window;
        }
        public object PrepareTransfer(InkletWindow source,string id,string token,Dictionary<string,object> snapshot,Point? dropPoint){
            // The token must be a 32-hex-digit GUID that is not already in use.
            Guid parsed;if(!Guid.TryParseExact(token,"N",out parsed)||transfers.ContainsKey(token))throw new IOException("窗口移交请求无效。");
            // Write permission is checked before the document leaves this workspace.
            source.Documents.EnsureWritable(id);
            // The target is created hidden, with the snapshot, and without claiming recovery.
            InkletWindow target=CreateWindow(null,false,token,snapshot);
            WindowTransfer transfer=new WindowTransfer{Token=token,DocumentId=id,Source=source,Target=target,Timer=new System.Windows.Forms.Timer{Interval=45000}};
            try{
                source.Documents.StageMove(id,target.Documents);
                // The transfer is registered only after StageMove succeeds, which lets the catch
                // below tell which cleanup applies.
                transfers.Add(token,transfer);
                // If the move is not committed within 45 s, the timer cancels it and the document
                // stays in the source window. This also covers a target that became ready but was
                // never committed.
                transfer.Timer.Tick+=delegate(object sender,EventArgs args){CancelTransfer(transfer,"新窗口未能及时就绪，原窗口中的文档已保留。");};transfer.Timer.Start();
                // The target's left edge sits a quarter of its width left of the drop point, and
                // its top sits 36 px above it, clamped to that screen. Example: drop (1000,500),
                // width 800 gives left 800, top 464.
                if(dropPoint.HasValue){Point drop=dropPoint.Value;Rectangle work=Screen.FromPoint(drop).WorkingArea;target.StartPosition=FormStartPosition.Manual;target.Location=new Point(Math.Max(work.Left,Math.Min(drop.X-target.Width/4,work.Right-target.Width)),Math.Max(work.Top,Math.Min(drop.Y-36,work.Bottom-target.Height)));}
                target.Show();
                return new{token,documentId=id,pending=true,targetWindowId=target.WindowId};
            }catch{
                // A registered transfer is undone through CancelTransfer, which also rolls back
                // the staging. Otherwise only the hidden target is aborted and the timer freed.
                // The original exception is rethrown either way.
                if(transfers.ContainsKey(token))CancelTransfer(transfer,"新窗口创建失败，原文档已保留。");
                else{target.AbortIncoming();transfer.Timer.Dispose();}
                throw;
            }
        }
        public void TransferReady(InkletWindow target,string token){
            // Only the window that was created as the target for this token can mark it ready.
            WindowTransfer transfer;if(!transfers.TryGetValue(token,out transfer)||transfer.Target!=target)throw new IOException("窗口移交请求已取消。");
            transfer.Ready=true;
            // The source learns from detachReady that it may now call CommitTransfer.
            transfer.Source.SendEvent("detachReady",new{token,documentId=transfer.DocumentId});
        }
        public object CommitTransfer(InkletWindow source,string token){
            // The commit needs the same source, a ready mark from TransferReady, and a target
            // whose frontend is loaded.
            WindowTransfer transfer;if(!transfers.TryGetValue(token,out transfer)||transfer.Source!=source||!transfer.Ready||!transfer.Target.FrontendReady)throw new IOException("新窗口尚未就绪，原文档未移除。");
            // The move is committed to the target first; the source entry is
            // removed afterwards.
            source.Documents.CommitMove(transfer.DocumentId,transfer.Target.Documents);
            // The entry and timer are removed right after the commit, so the timeout can no longer
            // cancel a move that has completed.
            transfers.Remove(token);transfer.Timer.Dispose();transfer.Target.CompleteIncoming();
            source.RefreshWatchers();transfer.Target.RefreshWatchers();
            return new{moved=true,documentId=transfer.DocumentId,targetWindowId=transfer.Target.WindowId};
        }
        void CancelTransfer(WindowTransfer transfer,string message){
            // Whichever caller removes the entry first does the cleanup. A later call, such as the
            // timer after a window closed, does nothing.
            if(!transfers.Remove(transfer.Token))return;transfer.Timer.Dispose();
            transfer.Source.Documents.CancelMove(transfer.DocumentId,transfer.Target.Documents);
            transfer.Target.AbortIncoming();transfer.Source.SendEvent("detachCancelled",new{token=transfer.Token,message});
        }
        public bool CancelTransfers(InkletWindow window,string message){
            // ToArray takes a snapshot because CancelTransfer removes entries from the dictionary
            // while the loop runs.
            WindowTransfer[] affected=transfers.Values.Where(item=>item.Source==window||item.Target==window).ToArray();
            foreach(WindowTransfer item in affected)CancelTransfer(item,message);
            return affected.Length>0;
        }
        public object OpenPaths(InkletWindow source,IEnumerable<string> paths){
            List<object> opened=new List<object>();List<string> skipped=new List<string>();List<string> incoming=paths.ToList();
            for(int pathIndex=0;pathIndex<incoming.Count;pathIndex++){
                // Per-path isolation: one bad source (deleted, same-named
                // sibling, unreadable) must not abort the rest of the import.
                string path=incoming[pathIndex];
                try{
                    // Documents this profile already records are not read again;
                    // they are shown in the window that owns them.
                    WorkspaceDocument existing=Workspace.FindPath(path);
                    // A recorded document owned by the source window is returned as info. One
                    // owned by another window is selected there and left out of the result. With
                    // no open owner, the path becomes a warning.
                    if(existing!=null){
                        InkletWindow owner=windows.FirstOrDefault(window=>window.WindowId==Workspace.OwnerOf(existing.Id));
                        if(owner==source)opened.Add(existing.Info());
                        else if(owner!=null)owner.SelectDocument(existing.Id);
                        else throw new IOException("此文件留有待恢复会话，请重新启动后恢复，未覆盖原草稿。");continue;
                    }
                    // With separate windows on, each new path opens in its own window and adds
                    // nothing to the result.
                    if(SeparateWindows){ CreateWindow(path); continue; }
                    WorkspaceDocument document=source.Documents.Add(path);
                    // 仅最后一个路径且不超过 2MB 的磁盘文件立即载入并附带阅读进度；
                    // 其余只返回文档信息。
                    if(pathIndex==incoming.Count-1&&!document.Loaded&&!string.IsNullOrEmpty(document.Path)){
                        try{
                            FileInfo fi=new FileInfo(document.Path);
                            if(fi.Exists&&fi.Length<=2*1024*1024){
                                Dictionary<string,object> doc=source.Documents.Load(document.Id);
                                try{ doc["readingPosition"]=Reading.Read(document.Path); }catch{}
                                opened.Add(doc);
                            } else
                                opened.Add(document.Info());
                        } catch { opened.Add(document.Info()); }
                    } else
                        opened.Add(document.Info());
                }catch(IOException e){skipped.Add(Path.GetFileName(path)+": "+e.Message);}
                catch(UnauthorizedAccessException){skipped.Add(Path.GetFileName(path)+": 没有读取权限。");}
            }
            // Runs once after the loop. Exceptions other than the two caught above escape before
            // it and abort the remaining paths.
            source.RefreshWatchers();
            return new{documents=opened.ToArray(),warnings=skipped.ToArray()};
        }
        public void OpenExternal(string path){
            InkletWindow target=activeWindow!=null&&!activeWindow.IsDisposed?activeWindow:windows.LastOrDefault();
            // A blank path opens an empty new window when none exists. Otherwise the path, as
            // given, is queued on the active window or the newest remaining one.
            if(target==null)CreateWindow(string.IsNullOrWhiteSpace(path)?null:path);else target.QueueOpen(path);
        }
        /// <summary>
        /// Ready is set by TransferReady. The Timer is disposed by whichever of commit or cancel
        /// removes the entry.
        /// </summary>
        sealed class WindowTransfer {
            public string Token;
            public string DocumentId;
            public InkletWindow Source;
            public InkletWindow Target;
            public bool Ready;
            public System.Windows.Forms.Timer Timer;
        }
    }
}
