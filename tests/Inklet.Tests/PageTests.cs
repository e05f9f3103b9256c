/*
 * Checks what the app serves and writes for the page: document images answered over the line
 * protocol, HTML, Word and PDF exports through the save dialog, which links are opened, and the
 * diagnostics log. Request and Export wrap the line exchange with the process. Each takes the
 * output line count before sending, so their waits look only at later lines. Diagnostics polls the
 * runtime log until it holds the expected number of records, then parses each line as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Jobs 6, 18, 23 and 25: document images, export, web links and diagnostics.</summary>
    public class PageTests {
        /// <summary>
        /// Sends a request as view 1 and returns the first response line written after it. The
        /// count is taken before Send, so a reply to an earlier request cannot match.
        /// </summary>
        static string Request(InkletProcess app, string url) {
            int count = app.Lines.Length;
            app.Send("1 request " + url);
            return app.WaitLine(line => line.StartsWith("1 response "), from: count);
        }

        [Fact]
        public void DocumentImagesAreServed() {
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "a.md");
            File.WriteAllText(file, "![](pics/p.png)");
            Directory.CreateDirectory(Path.Combine(profile, "pics"));
            byte[] image = { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(profile, "pics", "p.png"), image);
            File.WriteAllText(Path.Combine(profile, "pics", "p.txt"), "text");
            string hash;
            // The expected hash is the lowercase hex SHA-256 of the image bytes, written as it
            // appears in the response line.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(image)).Replace("-", "").ToLowerInvariant();
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                // A served response reads status, body length, hash, then headers: here 200, the
                // image's 7 bytes, its hash and the image/png type.
                string served = "200 7 " + hash + " Content-Type: image/png";
                Assert.StartsWith("1 response " + served, Request(app, "https://inklet-files.local/" + id + "/pics/p.png"));
                // The same image is reachable two ways: by a path under the document id, or by a
                // query naming the document and an encoded relative path.
                Assert.StartsWith("1 response " + served, Request(app, "https://inklet-files.local/image?document=" + id + "&path=pics%2Fp.png"));
                // An unknown document id, a non-image file and a missing image all get 403 rather
                // than 404.
                Assert.StartsWith("1 response 403 ", Request(app, "https://inklet-files.local/" + Guid.NewGuid().ToString("N") + "/pics/p.png"));
                Assert.StartsWith("1 response 403 ", Request(app, "https://inklet-files.local/" + id + "/pics/p.txt"));
                Assert.StartsWith("1 response 403 ", Request(app, "https://inklet-files.local/" + id + "/pics/missing.png"));
            }
        }

        /// <summary>
        /// Runs an export through the save dialog, passing whether the target already exists. For
        /// PDF only, it also waits for view 2 to load the export page with status 200 and receive
        /// its script, then sends that view the ready message.
        /// </summary>
        static Dictionary<string, object> Export(InkletProcess app, object args, string title, string answer) {
            int count = app.Lines.Length;
            return app.PostThroughDialog("export", args, title, answer, File.Exists(answer), delegate {
                if (title != "导出 PDF") return;
                app.WaitLine(line => line.StartsWith("2 navigate https://inklet-export.local/document.html 200"), from: count);
                app.WaitLine(line => line.StartsWith("2 script "), from: count);
                app.Send("2 message \"ready\"");
            });
        }

        [Fact]
        public void ExportWritesHtmlWordAndPdf() {
            // The open document's own file is page.html, so an HTML export aimed at it must be
            // refused while its content stays "source".
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "page.html");
            File.WriteAllText(file, "source");
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                string html = "<html><body><h1>Report</h1><p>Hello PDF</p></body></html>", output = Path.Combine(profile, "out");
                Assert.Equal(output + ".html", ((Dictionary<string, object>)Export(app, new { documentId = id, format = "html", name = "page.md", html }, "导出 HTML", output + ".html")["result"])["path"]);
                Assert.Equal(html, File.ReadAllText(output + ".html"));
                // Word data arrives base64 encoded. Content starting with PK and bytes 3 and 4 is
                // written as given, while eight zero bytes are refused.
                string word = Convert.ToBase64String(Encoding.ASCII.GetBytes("PK\u0003\u0004word"));
                Export(app, new { documentId = id, format = "docx", name = "page.md", data = word }, "导出 DOCX", output + ".docx");
                Assert.Equal("PK\u0003\u0004word", File.ReadAllText(output + ".docx"));
                Assert.Equal("Word 文件生成失败。", Export(app, new { documentId = id, format = "docx", name = "page.md", data = Convert.ToBase64String(new byte[8]) }, "导出 DOCX", output + "2.docx")["error"]);
                Assert.Equal("不能用导出文件覆盖当前 Markdown。", Export(app, new { documentId = id, format = "html", name = "page.md", html }, "导出 HTML", file)["error"]);
                Assert.Equal("source", File.ReadAllText(file));
                // The PDF is built from the HTML: the body text must appear as a text-showing
                // operator, and the page box must be 595 by 841.
                Export(app, new { documentId = id, format = "pdf", name = "page.md", html }, "导出 PDF", output + ".pdf");
                string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(output + ".pdf"));
                Assert.StartsWith("%PDF-", pdf);
                Assert.Contains("(Hello PDF) Tj", pdf);
                Assert.Contains("/MediaBox [0 0 595 841]", pdf);
            }
        }

        [Fact]
        public void OnlyWebLinksAreOpened() {
            using (var app = new InkletProcess()) {
                app.Ready();
                Assert.Equal("不支持的链接。", app.Error("external", new { url = "file:///etc/passwd" }));
                // Under Mono the shell has no handler for the link: Process.Start was reached and failed.
                Assert.Equal("Cannot find the specified file", app.Error("external", new { url = "https://example.com/" }));
            }
        }

        static List<Dictionary<string, object>> Diagnostics(InkletProcess app, int count) {
            string log = Path.Combine(app.Profile, "diagnostics", "runtime.jsonl");
            // Polls up to 100 times, 100 ms apart (about 10 s), for the JSON Lines log to reach
            // count records. On timeout it returns whatever is there, and the caller's index or
            // Single fails.
            for (int i = 0; i < 100 && (!File.Exists(log) || File.ReadAllLines(log).Length < count); i++) System.Threading.Thread.Sleep(100);
            return File.ReadAllLines(log).Select(line => InkletProcess.Json.Deserialize<Dictionary<string, object>>(line)).ToList();
        }

        [Fact]
        public void StateAndFailuresAreRecorded() {
            using (var app = new InkletProcess()) {
                string id = app.Ready();
                // characters 12 is recorded as DocumentLength, and the title gains a leading "* "
                // once the state is dirty.
                app.Call("state", new { documentId = id, dirty = true, name = "草稿.md", characters = 12 });
                Screen.WaitWindow("* 草稿.md - Inklet 墨点");
                // A failed search is logged with its query length and match count, but never with
                // the query text itself, as the next checks confirm.
                app.Call("searchState", new { active = true, queryLength = 4, matches = 2, failed = true, query = "secret" });
                var search = Diagnostics(app, 1).Single();
                Assert.Equal("SearchWorkerFailed", search["Kind"]);
                Assert.Equal(4, search["QueryLength"]);
                Assert.Equal(12, search["DocumentLength"]);
                Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(app.Profile, "diagnostics", "runtime.jsonl")));
                // The crash record also carries the match count 2 from the last search state. The
                // first crash opens a dialog, which Return closes.
                app.Send("1 crash RenderProcessExited 5");
                var crash = Diagnostics(app, 2)[1];
                Assert.Equal("RenderProcessExited", crash["Kind"]);
                Assert.Equal(5, crash["ExitCode"]);
                Assert.Equal(2, crash["MatchCount"]);
                string dialog = Screen.WaitWindow("编辑页面进程已异常退出");
                Screen.Xdotool("windowfocus " + dialog);
                Screen.Xdotool("key Return");
                // Waits up to 5 s for the dialog to go before asserting that none remains.
                for (int i = 0; i < 50 && Screen.Windows("编辑页面进程已异常退出").Length > 0; i++) System.Threading.Thread.Sleep(100);
                Assert.Empty(Screen.Windows("编辑页面进程已异常退出"));
                // A second crash and another kind of failure are logged without a dialog.
                app.Send("1 crash BrowserProcessExited");
                app.Send("1 crash GpuProcessExited 3");
                Assert.Equal("GpuProcessExited", Diagnostics(app, 4)[3]["Kind"]);
                Assert.Empty(Screen.Windows("编辑页面进程已异常退出"));
            }
        }
    }
}
