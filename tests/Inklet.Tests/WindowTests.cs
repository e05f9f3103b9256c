/*
 * Covers moving an open document into a new window and registering Inklet as the handler for
 * Markdown files. A move is a handshake across views: detachDocument opens a second window with a
 * token and a snapshot; the new view gets them in its hello reply; its ready raises detachReady in
 * the old view; and commitDetach then hands ownership over. Until the commit, the old view keeps
 * the document but refuses edits, and both cancelDetach and closing the new window give it back.
 * The registration tests read the per-user registry that Mono keeps as XML files under the given
 * home folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Jobs 20 and 22: moving a document to a new window, and registering as the Markdown app.</summary>
    public class WindowTests {
        /// <summary>
        /// The source "moved" matches the file's text, and revision and savedRevision are equal, so
        /// the snapshot stands for an unmodified document.
        /// </summary>
        static object Snapshot(string id, string path) {
            return new { documentId = id, version = 1, savedRevision = 2, session = new { revision = 2, source = "moved" }, info = new { name = Path.GetFileName(path), path, hash = "" } };
        }

        /// <summary>
        /// A 32-character hex token; the string "not-a-token" used further down is refused as an
        /// invalid move request.
        /// </summary>
        static string Token() { return Guid.NewGuid().ToString("N"); }

        [Fact]
        public void DocumentMovesToANewWindow() {
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "a.md");
            File.WriteAllText(file, "moved");
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready(), token = Token();
                // A drag that ends inside the window does not count as outside.
                Assert.False(app.Call("dragDocument", new { documentId = id })["outside"]);
                var bounds = app.Call("windowBounds");
                Assert.True(bounds["width"] > 0 && bounds["right"] > bounds["left"]);
                var pending = app.Call("detachDocument", new { documentId = id, token, snapshot = Snapshot(id, file), dropPoint = new { x = 500, y = 300 } });
                Assert.True(pending["pending"]);
                // The new window is view 2; its navigation line carries the target window id
                // returned by detachDocument.
                app.WaitLine(line => line.StartsWith("2 navigate https://inklet.local/index.html?window=" + pending["targetWindowId"] + " 200"));
                // Before the new window is ready the move cannot be committed, and the document is read-only.
                Assert.Equal("新窗口尚未就绪，原文档未移除。", app.Error("commitDetach", new { token }));
                Assert.Equal("文档正在移交窗口，请稍后再试。", app.Error("draft", new { documentId = id, revision = 3, text = "x" }));
                var hello = app.Call("hello", view: 2);
                Assert.Equal(token, hello["transfer"]);
                Assert.Equal("moved", hello["session"]["session"]["source"]);
                int count = app.Lines.Length;
                app.Call("ready", view: 2);
                // The old view (1) is told that the new view is ready, and only after that can the
                // move be committed.
                Assert.Equal(token, app.Event("detachReady", 1, count)["token"]);
                Assert.True(app.Call("commitDetach", new { token })["moved"]);
                app.Event("detachCommitted", 2, count);
                // After the commit the document is listed only in view 2, and saving it through
                // view 1 is refused.
                Assert.Empty(app.CallItems("workspaceList"));
                Assert.Equal(id, app.CallItems("workspaceList", view: 2).Single()["id"]);
                Assert.Equal("文档已关闭或不属于当前窗口。", app.Error("save", new { documentId = id, text = "old window" }));
                Assert.Equal(file, app.Call("save", new { documentId = id, text = "new window" }, 2)["path"]);
                Assert.Equal("new window", File.ReadAllText(file));
            }
        }

        [Fact]
        public void CancelledMovesLeaveTheDocument() {
            using (var app = new InkletProcess()) {
                string id = app.Ready(), token = Token();
                var snapshot = Snapshot(id, null);
                // A malformed token is refused before any window is opened.
                Assert.Equal("窗口移交请求无效。", app.Error("detachDocument", new { documentId = id, token = "not-a-token", snapshot }));
                app.Call("detachDocument", new { documentId = id, token, snapshot });
                string other = app.Call("new")["id"];
                // While a move with this token is pending, the same token cannot start a move for
                // another document.
                Assert.Equal("窗口移交请求无效。", app.Error("detachDocument", new { documentId = other, token, snapshot = Snapshot(other, null) }));
                int count = app.Lines.Length;
                app.Call("cancelDetach");
                Assert.Equal(token, app.Event("detachCancelled", 1, count)["token"]);
                Assert.Contains(app.CallItems("workspaceList"), item => (string)item["id"] == id);
                // Once cancelled, the token cannot be committed.
                Assert.Equal("新窗口尚未就绪，原文档未移除。", app.Error("commitDetach", new { token }));
                // Closing the new window before the commit cancels the move too.
                string second = Token();
                var pending = app.Call("detachDocument", new { documentId = id, token = second, snapshot });
                app.WaitLine(line => line.StartsWith("3 navigate https://inklet.local/index.html?window=" + pending["targetWindowId"]));
                app.Call("hello", view: 3);
                count = app.Lines.Length;
                // Closes the newest window titled Inklet 墨点, which is the one opened for the move.
                Screen.Close(Screen.Windows("Inklet 墨点").Last());
                Assert.Equal(second, app.Event("detachCancelled", 1, count)["token"]);
                // The document is editable again, so a draft is accepted after the cancelled move.
                Assert.True(app.Call("draft", new { documentId = id, revision = 1, text = "still here" })["persisted"]);
            }
        }

        /// <summary>
        /// Reads the values.xml that Mono's file-backed registry keeps for one CurrentUser key
        /// below the given home folder.
        /// </summary>
        static string Registered(string home, string key) {
            return File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", key, "values.xml"));
        }

        [Fact]
        public void RegistersAsMarkdownApp() {
            // Two separate build copies give the registered command two different exe paths, to
            // tell the first registration from the repaired one.
            string home = InkletProcess.TempFolder(), build = StartTests.CopyBuild(), moved = StartTests.CopyBuild();
            using (var app = new InkletProcess("", "", home, Path.Combine(build, "Inklet.exe"))) {
                app.Call("hello");
                // The registration is written up to the OpenWithProgids values, whose kind (None)
                // Mono's registry refuses; the command answers that error (README).
                Assert.Contains("valueKind", app.Error("registerDefault"));
                string command = Registered(home, "software/classes/inklet.markdown/shell/open/command");
                // The XML escapes quotes as &quot;, so this checks for a command of the quoted exe
                // path followed by the quoted %1.
                Assert.Contains("&quot;" + Path.Combine(build, "Inklet.exe") + "&quot; &quot;%1&quot;", command);
                Assert.Contains(Path.Combine(build, "Markdown.ico"), Registered(home, "software/classes/inklet.markdown/defaulticon"));
            }
            // The default profile started from another folder repairs the registration.
            using (var app = new InkletProcess("", "", home, Path.Combine(moved, "Inklet.exe"))) {
                // The repair happens at startup without any command being sent, so the test polls
                // the registry until the path of the moved exe appears.
                StartTests.WaitUntil(() => Registered(home, "software/classes/inklet.markdown/shell/open/command").Contains(Path.Combine(moved, "Inklet.exe")));
            }
            Directory.Delete(build, true);
            Directory.Delete(moved, true);
            Directory.Delete(home, true);
        }
    }
}
