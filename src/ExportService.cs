/*
 * Exports a document as PDF, HTML or Word to a path the user picks in a save dialog, and returns
 * null if the user cancels. Export checks the format and the chosen path. It writes HTML text or
 * decoded docx bytes directly, and hands PDF to ExportPdf. ExportPdf stages the HTML in a
 * temporary folder, loads it in a restricted WebView2 window that shares the editor's environment,
 * waits for fonts and images, prints it to PDF, and copies the checked result to the destination.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Inklet {
public static class ExportService {
 public static async Task<object> Export(Form owner, WebView2 editor, FileStore store, IDictionary<string, object> args) {
  // The format also builds the dialog title, filter and default extension, so only these three
  // values are allowed.
  string fmt=Convert.ToString(args["format"]); if(fmt!="pdf"&&fmt!="html"&&fmt!="docx") throw new IOException("不支持的导出格式。");
  // Any folder or extension in the supplied name is dropped, and a blank name falls back to a
  // default.
  string baseName=Path.GetFileNameWithoutExtension(Convert.ToString(args["name"])); if(string.IsNullOrWhiteSpace(baseName))baseName="文档";
  string output;
  using(SaveFileDialog dialog=new SaveFileDialog{Title="导出 "+fmt.ToUpperInvariant(),FileName=baseName+"."+fmt,Filter=fmt.ToUpperInvariant()+" 文档|*."+fmt,DefaultExt=fmt,AddExtension=true,OverwritePrompt=true}) {
   if(dialog.ShowDialog(owner)!=DialogResult.OK) return null;
   output=Path.GetFullPath(dialog.FileName);
  }
  // A typed file name can still carry another extension, so it is checked again here, ignoring
  // case: "Report.PDF" passes.
  if(!string.Equals(Path.GetExtension(output),"."+fmt,StringComparison.OrdinalIgnoreCase)) throw new IOException("导出文件扩展名必须为 ."+fmt);
  // Blocks overwriting the open Markdown file; both paths are compared ignoring case.
  if(string.Equals(output,store.CurrentPath,StringComparison.OrdinalIgnoreCase)) throw new IOException("不能用导出文件覆盖当前 Markdown。");
  // Docx data arrives as base64 and must start with "PK", the ZIP signature. A false result from
  // the PDF branch means the layout window was closed.
  if(fmt=="html")FileStore.AtomicWrite(output,Encoding.UTF8.GetBytes(Convert.ToString(args["html"])),true);
  else if(fmt=="docx"){byte[] doc=Convert.FromBase64String(Convert.ToString(args["data"]));if(doc.Length<4||doc[0]!='P'||doc[1]!='K')throw new IOException("Word 文件生成失败。");FileStore.AtomicWrite(output,doc,true);}
  else { if(!await ExportPdf(owner,editor,store,Convert.ToString(args["html"]),output)) return null; }
  return new {path=output,format=fmt};
 }
 static async Task<bool> ExportPdf(Form owner,WebView2 editor,FileStore store,string html,string destination) {
  // Each export gets its own folder, which the finally block deletes.
  string root=Path.Combine(store.DataDirectory,"exports",Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(root);
  string file=Path.Combine(root,"document.html");
  string pdf=Path.Combine(root,"document.pdf");
  FileStore.AtomicWrite(file,Encoding.UTF8.GetBytes(html),false);
  // Gets true on the page's "ready" message, is canceled when the window closes, and faults on
  // load or script failure.
  TaskCompletionSource<bool> ready=new TaskCompletionSource<bool>();
  try {
   using(Form window=new Form()) {
    window.Text="正在排版导出 PDF · Inklet 墨点";
    window.BackColor=Color.FromArgb(246,250,247);
    window.ClientSize=new Size(940,700);
    window.StartPosition=FormStartPosition.CenterParent;
    window.ShowInTaskbar=false;
    window.MinimizeBox=false;
    window.MaximizeBox=false;
    window.Icon=owner==null?null:owner.Icon;
    using(WebView2 view=new WebView2 {Dock=DockStyle.Fill,DefaultBackgroundColor=Color.FromArgb(246,250,247)}) {
    window.Controls.Add(view);
    // Cancellation surfaces as a TaskCanceledException, which makes ExportPdf return false.
    window.FormClosed+=(sender,args)=>ready.TrySetCanceled();
    window.Show(owner);
    owner.Enabled=false;
    await view.EnsureCoreWebView2Async(editor.CoreWebView2.Environment);
    CoreWebView2 core=view.CoreWebView2;
    core.Settings.AreDevToolsEnabled=false;
    core.Settings.AreDefaultContextMenusEnabled=false;
    core.Settings.IsStatusBarEnabled=false;
    core.Settings.AreDefaultScriptDialogsEnabled=false;
    // Serves the staged folder under a virtual https host, so relative resources resolve inside
    // root.
    core.SetVirtualHostNameToFolderMapping("inklet-export.local",root,CoreWebView2HostResourceAccessKind.DenyCors);
    core.AddWebResourceRequestedFilter("*",CoreWebView2WebResourceContext.All);
    core.WebResourceRequested+=(sender,args)=>{
     Uri uri;
     // Any request outside the virtual host, data or blob gets an empty 403, so remote resources
     // never load.
     if(!Uri.TryCreate(args.Request.Uri,UriKind.Absolute,out uri)||(uri.Host!="inklet-export.local"&&uri.Scheme!="data"&&uri.Scheme!="blob")) args.Response=core.Environment.CreateWebResourceResponse(new MemoryStream(new byte[0]),403,"Blocked","Content-Type: text/plain");
    };
    core.NavigationStarting+=(sender,args)=>{if(!args.Uri.StartsWith("https://inklet-export.local/",StringComparison.Ordinal))args.Cancel=true;};
    core.NewWindowRequested+=(sender,args)=>args.Handled=true;
    core.PermissionRequested+=(sender,args)=>args.State=CoreWebView2PermissionState.Deny;
    core.DownloadStarting+=(sender,args)=>args.Cancel=true;
    core.WebMessageReceived+=(sender,args)=>{
     string message=args.TryGetWebMessageAsString();
     // Any other message, including "failed", faults the wait.
     if(message=="ready")ready.TrySetResult(true);
     else ready.TrySetException(new IOException("导出图片未完成加载。"));
    };
    // A script error after the window was disposed counts as a cancel, not a failure.
    core.NavigationCompleted+=async(sender,args)=>{
     if(!args.IsSuccess){ready.TrySetException(new IOException("导出页面加载失败。"));return;}
     try{
      // Waits for web fonts and for every image to decode; a rejection posts "failed".
      await core.ExecuteScriptAsync("(async()=>{try{await document.fonts.ready;await Promise.all([...document.images].map(image=>image.decode()));window.chrome.webview.postMessage('ready');}catch{window.chrome.webview.postMessage('failed');}})()");
     }catch(Exception error){if(view.IsDisposed)ready.TrySetCanceled();else ready.TrySetException(error);}
    };
    core.Navigate("https://inklet-export.local/document.html");
    // Allows at most 30 seconds. The second await rethrows any fault or cancellation stored in
    // ready.
    Task completed=await Task.WhenAny(ready.Task,Task.Delay(30000));if(completed!=ready.Task)throw new IOException("PDF 排版超时。");await ready.Task;
    CoreWebView2PrintSettings settings=core.Environment.CreatePrintSettings();
    settings.ShouldPrintBackgrounds=true;
    settings.ShouldPrintHeaderAndFooter=false;
    // Page size is in inches, the unit that the print settings use.
    settings.PageWidth=8.2677;settings.PageHeight=11.6929;
    if(!await core.PrintToPdfAsync(pdf,settings))throw new IOException("PDF 导出失败。");
    byte[] data=File.ReadAllBytes(pdf);
    // Checks the "%PDF-" header before the destination is replaced.
    if(data.Length<5||Encoding.ASCII.GetString(data,0,5)!="%PDF-")throw new IOException("生成的 PDF 无效。");
    FileStore.AtomicWrite(destination,data,true);
    }
   }
   return true;
  } catch(TaskCanceledException) {
   return false;
  } finally {
   // Runs after success, cancel or error. A failed cleanup is ignored only for IOException.
   owner.Enabled=true;
   owner.Activate();
   try{Directory.Delete(root,true);}catch(IOException){}
  }
 }
}
}
