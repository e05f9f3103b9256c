/*
 * Drives the Inklet update commands end to end against a running process, with manifests and zip
 * packages built on disk as fixtures. Package zips a copy of the real Inklet.exe with a one-page
 * Inklet.resources that carries a marker; Manifest points a JSON manifest at that package; and
 * Damaged corrupts the package. The tests start Inklet from a copied build folder so that applying
 * an update can overwrite files without touching the shared build. Each test records the current
 * output line count before an action, so that later event waits only look at lines that come after
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Inklet.Tests {
    /// <summary>Job 21: checking, verifying and applying updates, run on a copy of the build.</summary>
    public class UpdateTests {
        /// <summary>
        /// Hashes a file with SHA-256 and returns it as uppercase hex with the dashes removed,
        /// which is the form the manifest's sha256 field carries.
        /// </summary>
        static string Sha(string file) {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>A manifest file for package (its SHA-256 unless sha is given).</summary>
        static string Manifest(string folder, string version, string package, string sha = null, string signature = null) {
            // A fresh GUID name lets one test write several manifests into the same folder without
            // overwriting one another.
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
            // When no sha is passed, the real hash of the file is used, so only a test that
            // supplies a wrong value gets past here with a mismatch.
            File.WriteAllText(path, InkletProcess.Json.Serialize(new { productId = "inklet", latestVersion = version, exeUrl = package, sha256 = sha ?? Sha(package), rsaSignature = signature, changelog = new[] { "修复" } }));
            return path;
        }

        /// <summary>A zip with Inklet.exe and a new Inklet.resources whose page carries marker.</summary>
        static string Package(string folder, string marker) {
            string stage = Path.Combine(folder, "stage"), page = Path.Combine(folder, "page");
            Directory.CreateDirectory(stage);
            Directory.CreateDirectory(page);
            // The marker in the title is what ExtractPage later searches for, to prove the new
            // page was installed.
            File.WriteAllText(Path.Combine(page, "index.html"), "<!doctype html><title>" + marker + "</title>");
            ZipFile.CreateFromDirectory(page, Path.Combine(stage, "Inklet.resources"));
            File.Copy(Path.Combine(InkletProcess.BuildDirectory, "Inklet.exe"), Path.Combine(stage, "Inklet.exe"));
            string package = Path.Combine(folder, "package.zip");
            ZipFile.CreateFromDirectory(stage, package);
            return package;
        }

        /// <summary>A copy of package whose Inklet.resources entry holds a broken deflate block.</summary>
        static string Damaged(string package) {
            byte[] bytes = File.ReadAllBytes(package);
            // Code page 28591 is Latin-1, which maps every byte to exactly one char, so the string
            // index equals the byte offset. The first match is the local file header, which comes
            // before the central directory.
            int name = System.Text.Encoding.GetEncoding(28591).GetString(bytes).IndexOf("Inklet.resources", StringComparison.Ordinal);
            // The two bytes just before the name are the local header's extra-field length, so
            // name plus name length plus extra length is the first byte of the entry's compressed
            // data. Overwriting it keeps the package's hash computable while breaking only the
            // unpacking step.
            bytes[name + "Inklet.resources".Length + BitConverter.ToUInt16(bytes, name - 2)] = 7;
            string damaged = Path.Combine(Path.GetDirectoryName(package), "damaged.zip");
            File.WriteAllBytes(damaged, bytes);
            return damaged;
        }

        [Fact]
        public void UpdateIsAppliedAndRelaunches() {
            string build = StartTests.CopyBuild(), work = InkletProcess.TempFolder(), package = Package(work, "new page");
            using (var app = new InkletProcess("", exe: Path.Combine(build, "Inklet.exe"))) {
                app.Call("hello");
                var check = app.Call("checkUpdate", new { manifestUrl = Manifest(work, "0.11.25", package), manual = true });
                Assert.True(check["hasUpdate"]);
                Assert.Equal("0.11.25", check["manifest"]["latestVersion"]);
                // The copied build reports 0.11.24, so a manifest for 0.11.25 counts as newer.
                Assert.Equal("0.11.24", check["manifest"]["currentVersion"]);
                // A manifest whose version equals the current one reports no update.
                Assert.False(app.Call("checkUpdate", new { manifestUrl = Manifest(work, "0.11.24", package) })["hasUpdate"]);
                int count = app.Lines.Length;
                var applied = app.Call("applyUpdate", new { manifestUrl = "file://" + Manifest(work, "0.11.25", package) });
                Assert.True(applied["relaunching"]);
                app.Event("updateProgress", 1, count);
                // Applying with a relaunch ends the old process within ten seconds.
                Assert.True(app.Exited(10000));
                // The new process answers on the same standard input and output, and loads the new page.
                app.WaitLine(line => line.StartsWith("1 navigate https://inklet.local/index.html?window=") && line.EndsWith(" 200"), from: count);
                Assert.Contains("new page", ExtractPage(build));
                Assert.True(File.Exists(Path.Combine(build, "Inklet.exe")));
                Assert.True(app.Call("finishClose"));
            }
            Directory.Delete(build, true);
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Reads index.html out of the Inklet.resources zip in a build folder, so the test can tell
        /// which page is installed.
        /// </summary>
        static string ExtractPage(string build) {
            using (var archive = ZipFile.OpenRead(Path.Combine(build, "Inklet.resources")))
            using (var reader = new StreamReader(archive.GetEntry("index.html").Open())) return reader.ReadToEnd();
        }

        [Fact]
        public void BadUpdatesAreRefused() {
            // notes.txt is 100 bytes of text and not a zip, for the case of a download that is not
            // a package.
            string build = StartTests.CopyBuild(), work = InkletProcess.TempFolder(), package = Package(work, "new page"), text = Path.Combine(work, "notes.txt");
            File.WriteAllText(text, new string('x', 100));
            // Snapshots of the exe and the page taken before any update, compared after the
            // damaged package to prove the rollback.
            string exe = File.ReadAllText(Path.Combine(build, "Inklet.exe")), page = ExtractPage(build);
            using (var app = new InkletProcess("", exe: Path.Combine(build, "Inklet.exe"))) {
                app.Call("hello");
                // Each refusal must reply ok false, and the error text is returned so that its
                // prefix can be checked. The 60-second timeout allows for the download and
                // unpacking.
                Func<string, string> refused = manifest => { var reply = app.Call("applyUpdate", new { manifestUrl = manifest }, timeout: 60000); Assert.False(reply["ok"]); return reply["error"]; };
                // Sixty-four zeros never match the package's real hash, so this case fails at the
                // hash check.
                Assert.StartsWith("下载文件 SHA-256 哈希校验不一致", refused(Manifest(work, "0.11.25", package, new string('0', 64))));
                // Manifest hashes notes.txt itself, so the hash check passes and the refusal comes
                // from the package check.
                Assert.StartsWith("下载文件并非合法的 Inklet 便携包", refused(Manifest(work, "0.11.25", text)));
                // The hash is correct here, and 256 bytes is the length of an RSA-2048 signature,
                // so only the signature check is left to refuse it.
                Assert.StartsWith("新版 RSA-2048 数字签名核验未通过", refused(Manifest(work, "0.11.25", package, signature: Convert.ToBase64String(new byte[256]))));
                // A package that breaks while unpacking puts the old exe and page back.
                Assert.StartsWith("解压并替换新版组件失败", refused(Manifest(work, "0.11.25", Damaged(package))));
                Assert.Equal(exe, File.ReadAllText(Path.Combine(build, "Inklet.exe")));
                Assert.Equal(page, ExtractPage(build));
                // skipRelaunch applies the update and keeps this process running.
                Assert.False(app.Call("applyUpdate", new { manifestUrl = Manifest(work, "0.11.25", package), skipRelaunch = true })["relaunching"]);
                // With skipRelaunch the files are replaced in place, so the new page is readable
                // at once from the same build folder.
                Assert.Contains("new page", ExtractPage(build));
                Assert.False(app.Exited(1000));
            }
            Directory.Delete(build, true);
            Directory.Delete(work, true);
        }

        [Fact]
        public void StartupProbeTellsThePage() {
            // Version 9.0.0 is above the build's version, so the startup probe has an update to
            // report.
            string work = InkletProcess.TempFolder(), manifest = Manifest(work, "9.0.0", Package(work, "x"));
            var environment = new Dictionary<string, string> { { "INKLET_UPDATE_MANIFEST_URL", manifest } };
            using (var app = new InkletProcess(environment: environment)) {
                app.Call("hello");
                int count = app.Lines.Length;
                app.Call("ready");
                // The updateAvailable event reaches view 1 after ready and carries the manifest
                // that the environment variable points to.
                Assert.Equal("9.0.0", ((Dictionary<string, object>)app.Event("updateAvailable", 1, count)["manifest"])["latestVersion"]);
            }
            string profile = InkletProcess.TempFolder();
            // A profile with autoCheckUpdate false must turn off the startup probe, even though
            // the manifest variable is still set.
            File.WriteAllText(Path.Combine(profile, "settings.json"), "{\"autoCheckUpdate\":false}");
            using (var app = new InkletProcess("", profile, environment: environment)) {
                app.Call("hello");
                app.Call("ready");
                // There is no event to wait for here, so the test sleeps two seconds and then
                // checks that none arrived.
                System.Threading.Thread.Sleep(2000);
                Assert.DoesNotContain(app.Lines, line => line.Contains("updateAvailable"));
            }
            Directory.Delete(work, true);
        }
    }
}
