/*
 * Drives a running app through its message calls to check documents end to end: opening through
 * the dialog, separate windows, history, new and switched documents, saving and Save As, drafts,
 * the session cache, closing, outside edits, imported images and reading positions. Each test
 * builds its files in a fresh profile folder with Write and starts the process on that profile.
 * Most tests then wait for Ready to get the first document's id and check both the replies and the
 * files left on disk. Where an event is awaited, the output line count is taken first and passed
 * to Event with the view number, marking where the awaited output begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Jobs 8 to 17 and 19: documents through the page.</summary>
    public class DocumentTests {
        /// <summary>
        /// Writes text to a path relative to folder and returns the full path. The parent folder is
        /// created first, so names with a subfolder such as "d/a.md" work without setup.
        /// CreateDirectory does nothing when the folder already exists, so several files can share
        /// one folder.
        /// </summary>
        static string Write(string folder, string name, string text) {
            string path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void OpenLoadsOnlyTheLastWithItsReadingPosition() {
            string profile = InkletProcess.TempFolder(), a = Write(profile, "d/a.md", "a"), b = Write(profile, "d/b.md", "b"), big = Write(profile, "d/big.md", "");
            // A stored reading position for b, keyed by its full path, must come back on b's
            // document as readingPosition with SourcePosition 7; a has no entry.
            File.WriteAllText(Path.Combine(profile, "reading-positions.json"), "[{\"Path\":\"" + b + "\",\"SourcePosition\":7,\"ActivePane\":\"source\",\"UpdatedAt\":\"2026-01-01T00:00:00Z\"}]");
            // 25L << 20 is 26,214,400 bytes (25 MB), just over the 24 MB limit named in the
            // warning. SetLength gives the file that size without writing any content.
            using (var stream = File.OpenWrite(big)) stream.SetLength(25L << 20);
            using (var app = new InkletProcess("", profile)) {
                app.Ready();
                // The dialog answer lists several paths, each quoted and separated by a space. The
                // documents come back in that order.
                var documents = InkletProcess.Items(OpenThroughDialog(app, "\"" + a + "\" \"" + b + "\"")["documents"]);
                Assert.Equal(new[] { "a.md", "b.md" }, documents.Select(item => item["name"]));
                // Only the last opened file, b, carries its text in the reply. a comes without
                // text and is fetched on demand through loadDocument below.
                Assert.False(documents[0].ContainsKey("text"));
                Assert.Equal("b", documents[1]["text"]);
                Assert.Equal(7, ((Dictionary<string, object>)documents[1]["readingPosition"])["SourcePosition"]);
                Assert.Equal("a", app.Call("loadDocument", new { documentId = documents[0]["id"] })["text"]);
                // A file that cannot be added becomes a warning; the rest still open.
                var opened = OpenThroughDialog(app, "\"" + big + "\" \"" + Write(profile, "d/c.md", "c") + "\"");
                Assert.Equal("c", InkletProcess.Items(opened["documents"]).Single()["text"]);
                // A warning starts with the file's name, then the reason, so the refused file can
                // be told apart from the others.
                Assert.StartsWith("big.md: 当前版本支持不超过 24 MB", (string)((System.Collections.ArrayList)opened["warnings"])[0]);
            }
        }

        /// <summary>
        /// Posts the open request, answers the dialog of that title with the given text, and
        /// returns the reply's result as a dictionary holding documents and warnings.
        /// </summary>
        static Dictionary<string, object> OpenThroughDialog(InkletProcess app, string answer) {
            return (Dictionary<string, object>)app.PostThroughDialog("open", new { }, "打开 Markdown", answer)["result"];
        }

        [Fact]
        public void SeparateWindowsAndFilesOpenElsewhere() {
            string profile = InkletProcess.TempFolder(), x = Write(profile, "x.md", "x");
            using (var app = new InkletProcess("", profile)) {
                app.Ready();
                // With separateWindows on, a file opened through the dialog goes to a new window,
                // so this window's documents list comes back empty.
                app.Call("settings", new { separateWindows = true });
                Assert.Empty(InkletProcess.Items(OpenThroughDialog(app, "\"" + x + "\"")["documents"]));
                // The second view's navigation line carries a window query and must end in status
                // 200. View 2 then greets and gets x as its document, along with the shared
                // setting.
                app.WaitLine(line => line.StartsWith("2 navigate https://inklet.local/index.html?window=") && line.EndsWith(" 200"));
                var second = app.Call("hello", view: 2);
                Assert.Equal("x", second["document"]["text"]);
                Assert.True(second["settings"]["separateWindows"]);
                app.Call("ready", view: 2);
                // x belongs to the second window only, so it is absent from the first window's
                // workspace list.
                Assert.DoesNotContain(app.CallItems("workspaceList"), item => (string)item["path"] == x);
                // Settings reach the other ready windows.
                int count = app.Lines.Length;
                // documentId is not a setting. settings.json afterwards holds only
                // separateWindows, so the extra key is not stored.
                app.Call("settings", new { separateWindows = false, documentId = "dropped" });
                Assert.False((bool)app.Event("settingsChanged", 2, count)["separateWindows"]);
                Assert.Equal("{\"separateWindows\":false}", File.ReadAllText(Path.Combine(profile, "settings.json")));
                // A file open in the other window is selected there and left out here.
                count = app.Lines.Length;
                Assert.Empty(InkletProcess.Items(OpenThroughDialog(app, "\"" + x + "\"")["documents"]));
                // The id in view 2's selectDocument event matches the id view 2 got for x in
                // hello.
                Assert.Equal(second["document"]["id"], app.Event("selectDocument", 2, count)["id"]);
            }
        }

        [Fact]
        public void HistoryListsAndReopens() {
            string profile = InkletProcess.TempFolder(), a = Write(profile, "a.md", "a"), b = Write(profile, "b.md", "b");
            using (var app = new InkletProcess("\"" + a + "\"", profile)) {
                string first = app.Ready();
                OpenThroughDialog(app, "\"" + b + "\"");
                var history = app.CallItems("history");
                // a is opened at start and b through the dialog, so history lists the newest
                // first: b, then a.
                Assert.Equal(new[] { b, a }, history.Select(item => item["Path"]));
                // a is closed first, then reopened from its history entry, which returns it in
                // documents with its text.
                app.Call("closeDocuments", new { ids = new[] { first } });
                var reopened = app.Call("openHistory", new { id = history[1]["Id"] });
                Assert.Equal("a", InkletProcess.Items((object)reopened["documents"]).Single()["text"]);
                // After b is moved away, its history entry answers with missing set and the old
                // path.
                File.Move(b, b + ".moved");
                var missing = app.Call("openHistory", new { id = history[0]["Id"] });
                Assert.True(missing["missing"]);
                Assert.Equal(b, missing["path"]);
            }
        }

        [Fact]
        public void NewAndSwitchDocuments() {
            string profile = InkletProcess.TempFolder(), a = Write(profile, "a.md", "a");
            using (var app = new InkletProcess("\"" + a + "\"", profile)) {
                string first = app.Ready();
                // new makes an untitled document with empty text, appended after a in the
                // workspace list.
                var created = app.Call("new");
                Assert.Equal("未命名.md", created["name"]);
                Assert.Equal(new[] { "a.md", "未命名.md" }, app.CallItems("workspaceList").Select(item => item["name"]));
                Assert.Equal("", app.Call("loadDocument", new { documentId = created["id"] })["text"]);
                Assert.True(app.Call("activateDocument", new { documentId = created["id"] }));
                // An id that belongs to no open document is refused with an error message rather
                // than a false result.
                Assert.Equal("文档已关闭或不属于当前窗口。", app.Error("activateDocument", new { documentId = Guid.NewGuid().ToString("N") }));
                // Once the first document is marked dirty through state, loadDocument refuses it
                // and points to restoring the existing session.
                app.Call("state", new { documentId = first, dirty = true, name = "a.md", characters = 2 });
                Assert.Equal("文档已有未保存内容，请恢复已有会话。", app.Error("loadDocument", new { documentId = first }));
            }
        }

        [Fact]
        public void SaveKeepsLineEndingsAndRefusesConflicts() {
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "crlf.md");
            // The file holds three leading marker bytes, then UTF-8 text with CRLF line endings.
            File.WriteAllBytes(file, new byte[] { 0xef, 0xbb, 0xbf }.Concat(Encoding.UTF8.GetBytes("one\r\n")).ToArray());
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                // The page sends LF text. save writes it back with the file's CRLF ending and the
                // same three leading bytes, so "one\ntwo\n" lands as "one\r\ntwo\r\n".
                var saved = app.Call("save", new { documentId = id, text = "one\ntwo\n", annotations = new { theme = "paper" } });
                Assert.Equal(file, saved["path"]);
                Assert.Equal(new byte[] { 0xef, 0xbb, 0xbf }.Concat(Encoding.UTF8.GetBytes("one\r\ntwo\r\n")), File.ReadAllBytes(file));
                // Annotations stay out of the Markdown. They go to a sidecar file named after it
                // with .inklet.json added.
                Assert.Contains("\"theme\":\"paper\"", File.ReadAllText(file + ".inklet.json"));
                // A change made on disk after the last save makes the next save fail with a
                // conflict, and the other writer's text stays in place.
                File.WriteAllText(file, "changed elsewhere");
                Assert.StartsWith("磁盘文件已被修改", app.Error("save", new { documentId = id, text = "mine" }));
                Assert.Equal("changed elsewhere", File.ReadAllText(file));
            }
        }

        [Fact]
        public void SaveAsThroughTheDialog() {
            string profile = InkletProcess.TempFolder(), a = Write(profile, "d/a.md", "![p](img/p.png)"), copy = Path.Combine(profile, "other", "a2.md");
            // An empty file named img.png sits beside the img folder. The check below expects
            // "png" at the copied path, and only the file inside the folder holds that text.
            File.WriteAllBytes(Path.Combine(profile, "d", "img.png"), new byte[0]);
            Write(profile, "d/img/p.png", "png");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            using (var app = new InkletProcess("\"" + a + "\"", profile)) {
                string id = app.Ready();
                string untitled = app.Call("new")["id"];
                // A cancelled dialog writes nothing.
                Assert.Null(app.PostThroughDialog("save", new { documentId = untitled, text = "new" }, "保存 Markdown", null)["result"]);
                // Saving onto a file open as another document is refused.
                Assert.StartsWith("目标文件已在工作空间打开", (string)app.PostThroughDialog("save", new { documentId = untitled, text = "new" }, "保存 Markdown", a, true)["error"]);
                // The true argument matches the target already existing, as Export passes
                // File.Exists(answer) in that place. The refused save leaves a's content
                // untouched.
                Assert.Equal("![p](img/p.png)", File.ReadAllText(a));
                // Save As into another folder copies the images the document uses.
                var saved = (Dictionary<string, object>)app.PostThroughDialog("save", new { documentId = id, text = "![p](img/p.png)", saveAs = true, resources = new[] { "img/p.png" } }, "保存 Markdown", copy)["result"];
                // resources lists the relative paths the document uses. Each is copied under the
                // new folder at the same relative path, here other/img/p.png.
                Assert.Equal(copy, saved["path"]);
                Assert.Equal("png", File.ReadAllText(Path.Combine(profile, "other", "img", "p.png")));
                // After Save As, the same document id points at the copy's path in the workspace
                // list.
                Assert.Equal(copy, app.CallItems("workspaceList").First(item => (string)item["id"] == id)["path"]);
            }
        }

        [Fact]
        public void DraftsComeBackWithTheirDeltas() {
            // id is declared outside both using blocks so the second run can refer to the document
            // created in the first.
            string profile = InkletProcess.TempFolder(), file = Write(profile, "a.md", "abc"), id;
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                id = app.Ready();
                app.Call("draft", new { documentId = id, revision = 1, text = "abc", name = "a.md", path = file });
                // Inserting "d" at 3..3 into revision 1's "abc" gives "abcd" as revision 2, and it
                // is persisted.
                var delta = app.Call("draftDelta", new { documentId = id, baseRevision = 1, revision = 2, change = new { from = 3, to = 3, insert = "d" } });
                Assert.True(delta["persisted"]);
                // This delta still names base revision 1 although the draft is now at 2. It is not
                // applied, and the page is asked for a full snapshot instead.
                Assert.True(app.Call("draftDelta", new { documentId = id, baseRevision = 1, revision = 3, change = new { from = 0, to = 0, insert = "x" } })["needsSnapshot"]);
                // Killing the process skips any shutdown, so the second start must rebuild the
                // document from what was persisted.
                app.Process.Kill();
            }
            using (var app = new InkletProcess("", profile)) {
                // Started with no file, the new process restores the draft as "abcd" at revision
                // 2, without the rejected "x".
                var document = app.Call("hello")["document"];
                Assert.Equal("abcd", document["text"]);
                Assert.Equal(2, document["revision"]);
                // recover adopts the file again when its hash still matches.
                var recovered = app.Call("recover", new { documentId = id, path = file, hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", lineEnding = "\r\n" });
                Assert.Equal(file, recovered["path"]);
                // With a hash that does not match the file, recover leaves the document without a
                // path.
                Assert.Null(app.Call("recover", new { documentId = id, path = file, hash = "0" })["path"]);
            }
        }

        [Fact]
        public void SessionCacheRoundTrips() {
            using (var app = new InkletProcess()) {
                string id = app.Ready();
                var snapshot = new { documentId = id, version = 1, savedRevision = 3, session = new { revision = 3, source = "cached" }, info = new { name = "未命名.md", path = (string)null, hash = "" } };
                Assert.True(app.Call("storeSession", new { documentId = id, snapshot })["persisted"]);
                Assert.Equal("cached", app.Call("readSession", new { documentId = id })["session"]["source"]);
                // The cache lives in the profile under workspace/<id>/session.json. Changing one
                // word of its stored text makes the next read fail its check.
                string file = Path.Combine(app.Profile, "workspace", id, "session.json");
                File.WriteAllText(file, File.ReadAllText(file).Replace("cached", "changed"));
                Assert.Equal("文档缓存校验失败，原数据已保留。", app.Error("readSession", new { documentId = id }));
            }
        }

        [Fact]
        public void ClosingAsksThePage() {
            using (var app = new InkletProcess()) {
                string id = app.Ready();
                // A dirty document cannot be closed without discard. It also gives the window
                // title a leading "* ", which WaitWindow looks for.
                app.Call("state", new { documentId = id, dirty = true });
                Assert.Equal("仍有未保存文档，关闭已取消。", app.Error("closeDocuments", new { ids = new[] { id } }));
                string window = Screen.WaitWindow("* 未命名.md - Inklet 墨点");
                int count = app.Lines.Length;
                // Closing the window from outside sends closeWorkspace to view 1 instead of ending
                // the process.
                Screen.Close(window);
                app.Event("closeWorkspace", 1, count);
                // finishClose is refused while a dirty document remains. After cancelClose, a
                // second close from outside sends the event again.
                Assert.Equal("仍有未保存文档，未退出。", app.Error("finishClose"));
                app.Call("cancelClose");
                count = app.Lines.Length;
                Screen.Close(window);
                app.Event("closeWorkspace", 1, count);
                // Closing with discard drops the unsaved text. After that, finishClose succeeds
                // and the process must exit within 10000 ms.
                Assert.True(app.Call("closeDocuments", new { ids = new[] { id }, discard = true }));
                Assert.True(app.Call("finishClose"));
                Assert.True(app.Exited(10000));
            }
        }

        [Fact]
        public void ExternalChangesAreOffered() {
            string profile = InkletProcess.TempFolder(), file = Write(profile, "a.md", "mine");
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                // The document is dirty when the file changes on disk. The externalChange event
                // for its id is awaited for up to 10000 ms.
                app.Call("state", new { documentId = id, dirty = true });
                int count = app.Lines.Length;
                File.WriteAllText(file, "theirs");
                Assert.Equal(id, app.Event("externalChange", 1, count, 10000)["id"]);
                // readExternal returns the new text with a stamp. acceptExternal succeeds only
                // with that stamp, and a stale "0" is refused.
                var external = app.Call("readExternal", new { documentId = id, path = file });
                Assert.Equal("theirs", external["text"]);
                Assert.False(app.Call("acceptExternal", new { documentId = id, path = file, stamp = "0" }));
                Assert.True(app.Call("acceptExternal", new { documentId = id, path = file, stamp = external["stamp"] }));
                Assert.False((bool)app.CallItems("workspaceList").Single()["dirty"]);
            }
        }

        [Fact]
        public void ImagesAreImportedAndReadBack() {
            string profile = InkletProcess.TempFolder(), file = Write(profile, "d/note.md", "");
            // A short byte sequence that the image check accepts as PNG, sent base64 encoded as
            // the page would.
            string png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4e, 0x47, 13, 10, 26, 10, 0, 0, 0, 13, 1, 2 });
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                // The default folder mode puts the image under .inklet-assets/. The returned path
                // is relative to the document's folder d, which is where the file is checked.
                string path = app.Call("importImage", new { documentId = id, data = png, mime = "image/png" })["path"];
                Assert.StartsWith(".inklet-assets/", path);
                Assert.True(File.Exists(Path.Combine(profile, "d", path)));
                Assert.StartsWith("assets/", (string)app.Call("importImage", new { documentId = id, data = png, mime = "image/png", folderMode = "assets" })["path"]);
                // doc-assets names the folder after the document without its extension, so note.md
                // gives note.assets/.
                Assert.StartsWith("note.assets/", (string)app.Call("importImage", new { documentId = id, data = png, mime = "image/png", folderMode = "doc-assets" })["path"]);
                var read = app.Call("readAsset", new { documentId = id, path });
                Assert.Equal("image/png", read["mime"]);
                Assert.Equal(png, read["data"]);
                // The same bytes declared as JPEG are refused, so the content must agree with the
                // stated mime.
                Assert.Equal("图片内容与格式不一致。", app.Error("importImage", new { documentId = id, data = png, mime = "image/jpeg" }));
            }
        }

        [Fact]
        public void ReadingPositionIsKeptPerFile() {
            string profile = InkletProcess.TempFolder(), file = Write(profile, "a.md", "text");
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                string id = app.Ready();
                // The position is sent with camelCase keys but read back with PascalCase ones,
                // such as SourcePosition and ActivePane.
                var position = new { sourcePosition = 3, heading = "h", headingLevel = 1, blockProgress = 0.5, activePane = "rich" };
                Assert.True(app.Call("saveReadingPosition", new { documentId = id, position }));
                Assert.Equal(3, app.Call("readReadingPosition", new { documentId = id })["SourcePosition"]);
                Assert.Equal("rich", app.Call("loadDocument", new { documentId = id })["readingPosition"]["ActivePane"]);
                string untitled = app.Call("new")["id"];
                // An untitled document has no saved path to key a position by, so saving one is
                // refused.
                Assert.Equal("Reading position requires a saved Markdown path.", app.Error("saveReadingPosition", new { documentId = untitled, position }));
            }
        }
    }
}
