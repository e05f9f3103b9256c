/*
 * Starts the app under different profiles and build copies. It checks the first document and boot
 * settings, cleanup of leftover files at start, restoring drafts after a killed process, importing
 * an older recovery file, serving page resources, and the failure shown when resources are
 * missing. CopyBuild gives a test a private build folder it may change and delete. WaitUntil polls
 * for effects that the start produces in its own time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Jobs 1, 3, 4 and 5: the start, its housekeeping, crash recovery and the page's resources.</summary>
    public class StartTests {
        /// <summary>A copy of the build output, for runs that change the files beside the exe.</summary>
        public static string CopyBuild() {
            string folder = InkletProcess.TempFolder();
            // Only top-level files are copied, because GetFiles does not descend into subfolders.
            foreach (string file in Directory.GetFiles(InkletProcess.BuildDirectory)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return folder;
        }

        public static void WaitUntil(Func<bool> condition) {
            // Polls up to 100 times, 100 ms apart, then asserts once more, so a condition met on
            // the last try still passes.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        [Fact]
        public void StartOpensFileWithBootSettings() {
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "note.md");
            File.WriteAllText(profile + "/settings.json", "{\"theme\":\"dark\"}");
            File.WriteAllText(file, "# 标题\n正文\n");
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                // The settings file's JSON is passed verbatim into a boot script line for view 1,
                // present before hello is called.
                Assert.Contains("1 boot window.__INKLET_BOOT_SETTINGS__ = {\"theme\":\"dark\"};", app.Lines);
                var hello = app.Call("hello");
                Assert.Equal("# 标题\n正文\n", hello["document"]["text"]);
                Assert.Equal(file, hello["document"]["path"]);
                Assert.Equal("dark", hello["settings"]["theme"]);
                Assert.Equal(app.WindowId, hello["windowId"]);
                Assert.Null(hello["startupWarning"]);
            }
        }

        [Fact]
        public void UnreadableStartFileBecomesWarning() {
            // A random name under the temp folder makes sure the start file does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".md");
            using (var app = new InkletProcess("\"" + missing + "\"")) {
                var hello = app.Call("hello");
                Assert.Equal(missing, hello["startupWarning"]["path"]);
                // The start still yields a placeholder untitled document, and the unreadable path
                // is kept in startupWarning.
                Assert.True(hello["document"]["placeholder"]);
                Assert.Equal("未命名.md", hello["document"]["name"]);
            }
        }

        [Fact]
        public void StartRemovesStaleFiles() {
            string build = CopyBuild(), profile = InkletProcess.TempFolder();
            // Leftover files beside the exe, with old or new suffixes, must be deleted at start.
            // That is why a copy of the build is used.
            File.WriteAllText(Path.Combine(build, "Inklet.exe.old_up"), "x");
            File.WriteAllText(Path.Combine(build, "Inklet.pkg.new_42"), "x");
            // An empty drafts folder and a workspace folder without recovery.json must be removed,
            // while the one holding recovery.json is kept.
            Directory.CreateDirectory(Path.Combine(profile, "drafts", "empty"));
            string orphan = Path.Combine(profile, "workspace", Guid.NewGuid().ToString("N")), kept = Path.Combine(profile, "workspace", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(orphan);
            Directory.CreateDirectory(kept);
            File.WriteAllText(Path.Combine(kept, "recovery.json"), "{}");
            using (var app = new InkletProcess("", profile, exe: Path.Combine(build, "Inklet.exe"))) {
                WaitUntil(() => !File.Exists(Path.Combine(build, "Inklet.exe.old_up")) && !File.Exists(Path.Combine(build, "Inklet.pkg.new_42")));
                WaitUntil(() => !Directory.Exists(orphan) && !Directory.Exists(Path.Combine(profile, "drafts", "empty")));
                Assert.True(File.Exists(Path.Combine(kept, "recovery.json")));
            }
            Directory.Delete(build, true);
        }

        [Fact]
        public void UnsavedDraftComesBackAfterCrash() {
            string profile = InkletProcess.TempFolder(), file = Path.Combine(profile, "draft.md");
            File.WriteAllText(file, "saved\n");
            string id;
            using (var app = new InkletProcess("\"" + file + "\"", profile)) {
                var loaded = app.Call("hello")["document"];
                id = loaded["id"];
                // The draft carries the hash from the load. After the kill, a restart without
                // arguments brings back the same id, text and path, marked restored and dirty.
                app.Call("draft", new { documentId = id, revision = 1, text = "saved\nunsaved\n", name = "draft.md", path = file, hash = loaded["hash"] });
                app.Process.Kill();
            }
            using (var app = new InkletProcess("", profile)) {
                var document = app.Call("hello")["document"];
                Assert.Equal(id, document["id"]);
                Assert.Equal("saved\nunsaved\n", document["text"]);
                Assert.Equal(file, document["path"]);
                Assert.True(document["restored"]);
                Assert.True(app.CallItems("workspaceList").Single()["dirty"] is true);
            }
        }

        [Fact]
        public void LegacyRecoveryIsImported() {
            string profile = InkletProcess.TempFolder();
            // An older recovery.json at the profile root becomes the start document and is deleted
            // once imported.
            File.WriteAllText(Path.Combine(profile, "recovery.json"), "{\"text\":\"旧的草稿\",\"name\":\"old.md\"}");
            using (var app = new InkletProcess("", profile)) {
                var document = app.Call("hello")["document"];
                Assert.Equal("old.md", document["name"]);
                Assert.Equal("旧的草稿", document["text"]);
                Assert.False(File.Exists(Path.Combine(profile, "recovery.json")));
            }
        }

        [Fact]
        public void PageResourcesAreServed() {
            using (var app = new InkletProcess()) {
                string index = File.ReadAllText(Path.Combine(InkletProcess.BuildDirectory, "..", "..", "web", "index.html"));
                app.Send("1 request https://inklet.local/index.html");
                string served = app.WaitLine(line => line.StartsWith("1 response "));
                // The length in the response equals the UTF-8 byte count of web/index.html, not
                // its character count.
                Assert.StartsWith("1 response 200 " + System.Text.Encoding.UTF8.GetByteCount(index) + " ", served);
                Assert.Contains("Cache-Control: no-store", served);
                int count = app.Lines.Length;
                // An unknown asset on the app's own host gets 404, while a path on any other host
                // gets 403.
                app.Send("1 request https://inklet.local/assets/missing.js");
                Assert.StartsWith("1 response 404 ", app.WaitLine(line => line.StartsWith("1 response "), from: count));
                count = app.Lines.Length;
                app.Send("1 request https://example.com/index.html");
                Assert.StartsWith("1 response 403 ", app.WaitLine(line => line.StartsWith("1 response "), from: count));
            }
        }

        [Fact]
        public void MissingResourcesShowStartFailure() {
            string build = CopyBuild();
            // With the resource file deleted from the copy, the start must fail. wait: false is
            // passed because the start is not expected to finish, and no navigate line may appear.
            File.Delete(Path.Combine(build, "Inklet.resources"));
            using (var app = new InkletProcess("", exe: Path.Combine(build, "Inklet.exe"), wait: false)) {
                Screen.WaitWindow("无法启动 Inklet 墨点");
                Assert.DoesNotContain(app.Lines, line => line.Contains(" navigate "));
            }
            Directory.Delete(build, true);
        }
    }
}
