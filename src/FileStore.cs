/*
 * Holds one Markdown document's disk state and this instance's data folder. Files are read as
 * strict UTF-8 into a snapshot whose path, SHA-256 byte stamp, BOM and line ending become current.
 * Saves replace the file through a temp file and refuse to write when the stamp on disk has moved.
 * Pasted images are stored under hash names beside the document and copied when Save moves to
 * another folder. Unsaved edits survive in recovery.json, a checksummed full snapshot, and in
 * recovery.jsonl, a journal of text splices that Recovery replays onto it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Inklet
{
    public sealed class FileStore
    {
        /// <summary>
        /// Strict UTF-8 without a preamble: invalid bytes make GetString throw
        /// DecoderFallbackException, which ReadSnapshot turns into a message, and GetBytes writes
        /// no BOM.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public readonly string DataDirectory;
        /// <summary>
        /// A 64 MiB JSON size limit and a nesting depth of 128 apply to every payload here,
        /// including recovery envelopes and annotation sidecars.
        /// </summary>
        public readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1048576, RecursionLimit = 128 };
        public readonly OpenHistory History;
        /// <summary>
        /// Not readonly because New swaps in a fresh folder and Recover may adopt a saved one.
        /// </summary>
        private string draftDirectory;
        private readonly bool isolatedDocument;
        /// <summary>
        /// Last full recovery payload that journal deltas are spliced onto; null means
        /// AppendRecovery must reload it through Recovery.
        /// </summary>
        private Dictionary<string, object> recoveryState;
        /// <summary>
        /// Set when journal replay stopped at a bad line, so the next AppendRecovery writes a full
        /// snapshot instead of appending after the damage.
        /// </summary>
        private bool journalIncomplete;
        /// <summary>
        /// Journal lines written since the last full snapshot; AppendRecovery compacts at 100.
        /// </summary>
        private int journalRecords;
        /// <summary>
        /// Changed file found by ReadExternal but not yet adopted; Open, New and
        /// ReleaseRecoveryCache discard it, and a newer ReadExternal replaces it.
        /// </summary>
        private DiskSnapshot pendingExternal;
        public string CurrentPath { get; private set; } = null;
        /// <summary>
        /// SHA-256 hex of the exact bytes last read or written; Save compares it with the disk to
        /// detect outside edits.
        /// </summary>
        public string CurrentStamp { get; private set; } = null;
        /// <summary>
        /// The on-disk format. Text handed to callers always uses \n, and Save converts it back to
        /// this ending.
        /// </summary>
        public string LineEnding { get; private set; }
        public bool HasBom { get; private set; }
        /// <summary>资料目录。新草稿保持为空直到用户选择保存位置，避免重复创建目录。</summary>
        private string RawSourceDirectory => CurrentPath != null ? Path.GetDirectoryName(CurrentPath) : draftDirectory;
        /// <summary>
        /// Unlike RawSourceDirectory, this creates the draft folder on first use, so ImportImage
        /// can write into it.
        /// </summary>
        public string SourceDirectory
        {
            get
            {
                if (CurrentPath == null) { Directory.CreateDirectory(draftDirectory); return draftDirectory; }
                return Path.GetDirectoryName(CurrentPath);
            }
        }

        /// <summary>
        /// Result of one disk read: Text has \r\n turned into \n, Stamp hashes the raw bytes and
        /// TextHashValue hashes the normalised text.
        /// </summary>
        private sealed class DiskSnapshot
        {
            public string Path, Stamp, Text, TextHashValue, Ending;
            public bool Bom;
            public object Annotations;
            /// <summary>
            /// Same shape as Open's result without historyWarning, plus the stamp the caller hands
            /// back to AcceptExternal.
            /// </summary>
            public object Payload() => new { name = System.IO.Path.GetFileName(Path), path = Path, text = Text,
                hash = TextHashValue ?? TextHash(Text), stamp = Stamp, annotations = Annotations };
        }

        /// <summary>
        /// Isolated instances use one fixed draft folder and don't create DataDirectory up front.
        /// Shared instances get a random GUID folder under drafts, so separate instances never
        /// share one. A sharedHistory argument takes precedence over historyDirectory.
        /// </summary>
        public FileStore(string dataDirectory, string historyDirectory = null, bool isolatedDocument = false, OpenHistory sharedHistory = null)
        {
            DataDirectory = Path.GetFullPath(dataDirectory);
            if (!isolatedDocument) Directory.CreateDirectory(DataDirectory);
            History = sharedHistory ?? new OpenHistory(historyDirectory ?? DataDirectory);
            this.isolatedDocument = isolatedDocument;
            // 单文档实例固定使用唯一恢复区
            draftDirectory = isolatedDocument
                ? Path.Combine(DataDirectory, "draft")
                : Path.Combine(DataDirectory, "drafts", Guid.NewGuid().ToString("N"));
            LineEnding = "\n";
        }

        public static string Hash(byte[] bytes)
        {
            // Lowercase hex with the dashes removed, so every stamp is 64 characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// For a file with no BOM and only LF endings this equals Hash of the file bytes, which
        /// lets ReadSnapshot and Save skip a second hash.
        /// </summary>
        public static string TextHash(string text) { return Hash(Utf8.GetBytes(text)); }

        /// <summary>
        /// Returns null for a missing file, so a stamp comparison also catches deletion.
        /// </summary>
        public string Stamp(string path) { return File.Exists(path) ? Hash(File.ReadAllBytes(path)) : null; }

        public void RememberLastDocument()
        {
            // Only the current path is stored, null for a draft, and it is written through
            // AtomicWrite.
            AtomicWrite(Path.Combine(DataDirectory, "last-document.json"), Utf8.GetBytes(Json.Serialize(new { version = 1, path = CurrentPath })));
        }
        public string ReadLastDocumentPath()
        {
            string state = Path.Combine(DataDirectory, "last-document.json");
            // Without a session file the first history entry is used instead.
            if (!File.Exists(state)) return History.Read().Select(entry => entry.Path).FirstOrDefault();
            try
            {
                // Files over 64 KiB are refused without being parsed.
                if (new FileInfo(state).Length > 64 * 1024) return null;
                var result = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(state, Utf8));
                object path;
                if (result == null || !result.TryGetValue("path", out path)) return null;
                string filePath = path as string;
                // Only non-blank rooted paths count, normalised by GetFullPath; relative or
                // non-string values give null.
                return !string.IsNullOrWhiteSpace(filePath) && Path.IsPathRooted(filePath) ? Path.GetFullPath(filePath) : null;
            }
            // 启动会话状态损坏不应阻止程序打开。
            catch (IOException) {} catch (UnauthorizedAccessException) {}
            catch (ArgumentException) {} catch (InvalidOperationException) {} catch (NotSupportedException) {}
            return null;
        }

        /// <summary>
        /// Writes a uniquely named temp file in the target's own folder and flushes it to disk,
        /// then swaps it in with File.Replace if the target exists or File.Move if not, so the
        /// target is never rewritten in place. With backup set, the replaced file is kept as
        /// .inklet-backups/&lt;name&gt;.bak beside it, overwritten each time. The finally block
        /// deletes the temp file if any step threw.
        /// </summary>
        public static void AtomicWrite(string path, byte[] bytes, bool backup = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // Placing the temp file in the target's folder keeps the swap on the same volume.
            string temp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), ".inklet-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // CreateNew fails rather than reuse an existing temp file.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap makes them visible.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    string backupPath = null;
                    if (backup)
                    {
                        string backupDirectory = Path.Combine(Path.GetDirectoryName(path), ".inklet-backups");
                        Directory.CreateDirectory(backupDirectory);
                        backupPath = Path.Combine(backupDirectory, Path.GetFileName(path) + ".bak");
                    }
                    File.Replace(temp, path, backupPath);
                }
                else { File.Move(temp, path); }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Reads and checks a file without changing any state. It rejects files over 24 MiB,
        /// invalid UTF-8 and text that contains NUL.
        /// </summary>
        private DiskSnapshot ReadSnapshot(string path)
        {
            path = Path.GetFullPath(path);
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists) throw new FileNotFoundException("文件不存在。", path);
            // Markdown 编辑界面需要完整文本；阻止会占满内存的无界读写
            if (fileInfo.Length > 24L * 1048576L) throw new IOException("当前版本支持不超过 24 MB 的 Markdown 文件。");
            byte[] bytes = File.ReadAllBytes(path);
            // A UTF-8 BOM is skipped before decoding and remembered so Save can write it back.
            bool bom = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf;
            string raw;
            try { raw = Utf8.GetString(bytes, bom ? 3 : 0, bytes.Length - (bom ? 3 : 0)); }
            catch (DecoderFallbackException) { throw new IOException("文件不是有效的 UTF-8 编码，请先转换编码后打开。"); }
            if (raw.IndexOf('\0') >= 0) throw new IOException("该文件包含二进制内容。");
            object annotations = null;
            string presentationStatePath = path + ".inklet.json";
            if (File.Exists(presentationStatePath))
            {
                // 旧式陪伴文件的排版元数据损坏时不影响 Markdown 正文和唯一文件格式。
                try { annotations = Json.DeserializeObject(File.ReadAllText(presentationStatePath, Utf8)); } catch { annotations = null; }
            }
            string stamp = Hash(bytes);
            // One \r\n anywhere marks the whole file as CRLF. For example "a\r\nb\nc" becomes
            // "a\nb\nc" with Ending \r\n, so Save later writes every line with \r\n. A lone \r is
            // kept.
            bool crlf = raw.IndexOf("\r\n", StringComparison.Ordinal) >= 0;
            string text = crlf ? raw.Replace("\r\n", "\n") : raw;
            // A file with no BOM and only LF re-encodes to the same bytes, so the byte stamp
            // doubles as the text hash.
            string textHash = !bom && !crlf ? stamp : TextHash(text);
            return new DiskSnapshot { Path = path, Stamp = stamp, Bom = bom, Ending = crlf ? "\r\n" : "\n", Text = text, TextHashValue = textHash, Annotations = annotations };
        }
        /// <summary>
        /// Sets the current path, stamp and format only; text and annotations go to the caller.
        /// </summary>
        private void AdoptSnapshot(DiskSnapshot snapshot)
        {
            CurrentPath = snapshot.Path; CurrentStamp = snapshot.Stamp; HasBom = snapshot.Bom; LineEnding = snapshot.Ending;
        }

        /// <summary>
        /// Reads the file, adopts it, drops any pending outside change and records it in history. A
        /// history failure becomes a warning, but read errors still throw.
        /// </summary>
        public Dictionary<string, object> Open(string path)
        {
            var snapshot = ReadSnapshot(path);
            AdoptSnapshot(snapshot);
            pendingExternal = null;
            string historyWarning = null;
            try { History.Record(snapshot.Path); }
            catch (IOException) { historyWarning = "文件已打开，但历史记录保存失败。"; }
            catch (UnauthorizedAccessException) { historyWarning = "文件已打开，但历史记录没有写入权限。"; }
            return new Dictionary<string, object> {
                { "name", Path.GetFileName(snapshot.Path) }, { "path", snapshot.Path },
                { "text", snapshot.Text }, { "hash", snapshot.TextHashValue ?? TextHash(snapshot.Text) },
                { "annotations", snapshot.Annotations }, { "historyWarning", historyWarning }
            };
        }
        /// <summary>
        /// Re-reads the open file (path compared ignoring case). It returns a payload only when the
        /// byte stamp differs from CurrentStamp, and keeps the snapshot unadopted so the caller can
        /// ask first. A draft, another path or unchanged bytes give null; a deleted file throws
        /// from ReadSnapshot.
        /// </summary>
        public object ReadExternal(string path)
        {
            if (CurrentPath == null || !string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase)) return null;
            var snapshot = ReadSnapshot(CurrentPath);
            if (snapshot.Stamp == CurrentStamp) return null;
            pendingExternal = snapshot;
            return snapshot.Payload();
        }
        /// <summary>
        /// Succeeds only for the stamp from the latest ReadExternal on the current path; any other
        /// path or stamp returns false and changes nothing.
        /// </summary>
        public bool AcceptExternal(string path, string stamp)
        {
            if (pendingExternal == null || !string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pendingExternal.Path, path, StringComparison.OrdinalIgnoreCase) || pendingExternal.Stamp != stamp) return false;
            AdoptSnapshot(pendingExternal);
            pendingExternal = null;
            // 接受外部内容前检测到的故障恢复快照已过期。
            ClearRecovery();
            return true;
        }
        /// <summary>
        /// Resets to an untitled LF document without BOM. Shared instances also get a new draft
        /// folder, and recovery files are deleted.
        /// </summary>
        public void New()
        {
            pendingExternal = null;
            CurrentPath = null; CurrentStamp = null; HasBom = false; LineEnding = "\n";
            draftDirectory = isolatedDocument
                ? Path.Combine(DataDirectory, "draft")
                : Path.Combine(DataDirectory, "drafts", Guid.NewGuid().ToString("N"));
            ClearRecovery();
        }

        // ---- Image asset protocol ----
        public static string ResolveAsset(string directory, string relative) { return ResolveAssetWithin(directory, relative, directory); }
        // 父目录还必须能回到最初的资料目录，这样另存到其他位置仍可引用同一图片。
        private static string ResolveAssetWithin(string directory, string relative, string authorizedDirectory)
        {
            // Percent-decoding happens before any check, so %2e%2e/ is treated as ../. Rooted
            // paths and any colon are refused.
            relative = Uri.UnescapeDataString(relative).Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0) throw new IOException("只允许访问文档目录内的图片。");
            // The trailing separator stops a sibling such as D:\docs2 from passing a prefix test
            // against D:\docs.
            string root = Path.GetFullPath(authorizedDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(Path.Combine(directory, relative));
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("图片路径超出了文档目录。");
            // 拒绝任何到达最初资料目录前经过的符号链接/Junction 父目录，
            // 防止“起始目录”被替换后先打开图片再通过最终校验。
            string component = Path.GetDirectoryName(candidate);
            // Walks the candidate's parent folders up to and including the root folder, and
            // rejects a reparse point anywhere on that chain. For root C:\a\ and candidate
            // C:\a\b\c.png it checks C:\a\b and C:\a, then stops at C:\ because its length 3 is
            // below 4.
            while (component != null && component.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length)
            {
                if (Directory.Exists(component) && (File.GetAttributes(component) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("图片目录不能是符号链接。");
                component = Path.GetDirectoryName(component);
            }
            if (File.Exists(candidate) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("图片不能是符号链接。");
            return candidate;
        }
        /// <summary>解析图片目标，不限于生成时的相对目录。支持 file://、绝对路径和驱动器相对路径。</summary>
        public string ResolveImagePath(string reference)
        {
            // Unlike ResolveAsset, this accepts any local path; only network and device forms are
            // refused, and blank input throws.
            if (string.IsNullOrWhiteSpace(reference)) throw new IOException("图片路径为空。");
            string candidate;
            if (reference.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                Uri uri;
                // Only absolute file URIs without a host are followed; LocalPath also undoes
                // percent-escapes.
                if (!Uri.TryCreate(reference, UriKind.Absolute, out uri) || !uri.IsFile || uri.IsUnc)
                    throw new IOException("不自动访问网络图片路径。");
                candidate = uri.LocalPath;
            }
            else candidate = Uri.UnescapeDataString(reference).Replace('/', Path.DirectorySeparatorChar);
            // Checked after both branches, so a UNC path given as a plain string is refused too.
            if (candidate.StartsWith(@"\\", StringComparison.Ordinal)) throw new IOException("不自动访问网络共享或设备图片路径，请先将图片复制到本机。");
            int colon = candidate.IndexOf(':');
            // The only colon allowed is a drive letter followed by a separator, as in
            // C:\img\a.png. C:img.png and names with a second colon throw.
            if (colon >= 0 && (colon != 1 || !char.IsLetter(candidate[0]) || candidate.Length < 3 || candidate[2] != Path.DirectorySeparatorChar || candidate.IndexOf(':', 2) >= 0))
                throw new IOException("仅支持相对或绝对本地图片路径。");
            // A leading separator means the root of the document's drive: \pics\a.png with source
            // D:\notes becomes D:\pics\a.png.
            if (candidate.StartsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                candidate = Path.Combine(Path.GetPathRoot(RawSourceDirectory), candidate.TrimStart(Path.DirectorySeparatorChar));
            // Relative references resolve against RawSourceDirectory, which for a draft may not
            // exist yet.
            return Path.GetFullPath(Path.IsPathRooted(candidate) ? candidate : Path.Combine(RawSourceDirectory, candidate));
        }

        /// <summary>
        /// Decodes pasted base64, checks the leading signature bytes of the declared type, and
        /// stores the image under its content hash. The name is the first 24 hex characters of the
        /// SHA-256, so pasting the same image twice reuses one file. Returns the relative path with
        /// forward slashes for the Markdown link.
        /// </summary>
        public object ImportImage(string base64, string mime, string folderMode = null)
        {
            if (base64.Length > 36L * 1048576L) throw new IOException("图片不能超过 25 MB。");
            byte[] bytes;
            var extensions = new Dictionary<string, string> {
                { "image/png", ".png" }, { "image/jpeg", ".jpg" }, { "image/webp", ".webp" },
                { "image/gif", ".gif" }, { "image/bmp", ".bmp" } };
            if (!extensions.ContainsKey(mime)) throw new IOException("不支持的图片格式。");
            bytes = Convert.FromBase64String(base64);
            // At least 12 bytes keeps every signature index below in range, up to the WEBP tag at
            // bytes 8 to 11.
            if (bytes.Length < 12 || bytes.LongLength > 25L * 1048576L) throw new IOException("图片数据无效或过大。");
            // Whatever the earlier tests don't match falls into the last branch, which can only be
            // webp because unknown types were rejected above.
            bool signed = mime == "image/png" ? bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47 :
                mime == "image/jpeg" ? bytes[0] == 0xff && bytes[1] == 0xd8 : mime == "image/gif" ? Encoding.ASCII.GetString(bytes,0,3) == "GIF" :
                mime == "image/bmp" ? bytes[0] == 0x42 && bytes[1] == 0x4d : Encoding.ASCII.GetString(bytes,0,4) == "RIFF" && Encoding.ASCII.GetString(bytes,8,4) == "WEBP";
            if (!signed) throw new IOException("图片内容与格式不一致。");
            string folder = ".inklet-assets";
            if (string.Equals(folderMode, "assets", StringComparison.OrdinalIgnoreCase)) folder = "assets";
            else if (string.Equals(folderMode, "doc-assets", StringComparison.OrdinalIgnoreCase))
            {
                string documentName = string.IsNullOrEmpty(CurrentPath) ? "assets" : Path.GetFileNameWithoutExtension(CurrentPath);
                var invalid = Path.GetInvalidFileNameChars();
                string safe = new string((documentName ?? "assets").Where(ch => !invalid.Contains(ch)).ToArray()).Trim();
                folder = string.IsNullOrEmpty(safe) ? "assets" : safe + ".assets";
            }
            string relative = folder + "/" + Hash(bytes).Substring(0, 24) + extensions[mime];
            // Going through ResolveAsset keeps the write inside the document folder, and
            // SourceDirectory creates the draft folder if needed.
            string full = ResolveAsset(SourceDirectory, relative);
            // If a file with that hash name exists, it is not rewritten.
            if (!File.Exists(full)) AtomicWrite(full, bytes);
            return new { path = relative };
        }

        /// <summary>
        /// Resolves through ResolveImagePath, so any local non-network path can be read. The
        /// extension alone picks the MIME type, SVG included, and files over 32 MiB are refused.
        /// The bytes come back as base64.
        /// </summary>
        public object ReadImage(string relative)
        {
            string full = ResolveImagePath(relative);
            var types = new Dictionary<string, string> { { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
                { ".gif", "image/gif" }, { ".webp", "image/webp" }, { ".bmp", "image/bmp" }, { ".svg", "image/svg+xml" } };
            string extension = Path.GetExtension(full).ToLowerInvariant();
            // Messages show the decoded reference the user typed, not the resolved path.
            string displayReference = Uri.UnescapeDataString(relative);
            if (!types.ContainsKey(extension)) throw new IOException("不支持的图片格式：" + displayReference + "。支持 PNG、JPEG、GIF、WebP、BMP 和 SVG。");
            if (!File.Exists(full)) throw new IOException("图片文件不存在：" + displayReference);
            if (new FileInfo(full).Length > 32L * 1048576L) throw new IOException("图片超过 32 MB：" + displayReference);
            return new { mime = types[extension], data = Convert.ToBase64String(File.ReadAllBytes(full)) };
        }

        /// <summary>
        /// Writes text to path in the current line ending and BOM, then writes the annotations
        /// sidecar. It refuses when the disk bytes changed since this store last read or wrote the
        /// open document, or since the call began for any other path. When the folder changes,
        /// local images the text references are copied first so their relative links still resolve.
        /// </summary>
        public Dictionary<string, object> Save(string path, string text, IDictionary<string, object> annotations, IEnumerable<string> resources)
        {
            path = Path.GetFullPath(path);
            // Ctrl+S 回写 presentation 元数据是保存自己的内容；只有目标替换后磁盘戳已变化才能判定外部冲突。
            bool currentDocument = string.Equals(path, CurrentPath, StringComparison.OrdinalIgnoreCase);
            // For another path the baseline is its current stamp, or null if it is absent, so Save
            // As only guards against changes during this call.
            string diskStampBeforeSave = currentDocument ? CurrentStamp : Stamp(path);
            // “另存为”时刷新完整资源传递变化的相对位置
            if (currentDocument && Stamp(path) != diskStampBeforeSave) throw new IOException("磁盘文件已被修改或删除。请另存为，或重新打开文件后比较。");
            string newDirectory = Path.GetDirectoryName(path);
            // Images are copied only when the target folder differs from the current asset folder.
            // data: URIs and anything containing :// are skipped, and duplicates are handled once.
            if (!string.Equals(RawSourceDirectory, newDirectory, StringComparison.OrdinalIgnoreCase))
                foreach (string raw in resources.Distinct())
                    if (!string.IsNullOrEmpty(raw) && !raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !raw.Contains("://"))
                    {
                        // The source is resolved against the old folder; references to missing
                        // files are skipped.
                        string source = ResolveImagePath(raw);
                        if (File.Exists(source))
                        {
                            string target;
                            // The target is the same relative path under the new folder.
                            // ResolveAsset throws for links that leave it, such as
                            // ../assets/x.png.
                            try { target = ResolveAsset(newDirectory, raw); }
                            catch (IOException)
                            {
                                // 允许引用目标旁的父目录图片（如 ../assets/photo.png）；
                                // 不能解释为相对新位置时也不向新目录外复制。
                                string intended = Path.GetFullPath(Path.Combine(newDirectory, Uri.UnescapeDataString(raw).Replace('/', Path.DirectorySeparatorChar)));
                                // If that ../ path from the new location already reaches the same
                                // file, the link still works and nothing is copied; otherwise the
                                // save stops.
                                if (string.Equals(source, intended, StringComparison.OrdinalIgnoreCase)) continue;
                                throw new IOException("另存位置改变了父目录图片的相对路径，请保持资料目录结构；未向目标目录外复制图片。");
                            }
                            byte[] sourceBytes = File.ReadAllBytes(source);
                            // An existing target is accepted only if its bytes hash the same as
                            // the source.
                            if (File.Exists(target) && Hash(File.ReadAllBytes(target)) != Hash(sourceBytes)) throw new IOException("目标目录中存在不同内容的同名图片，请选择其他保存目录。");
                            if (!File.Exists(target)) AtomicWrite(target, sourceBytes);
                        }
                    }
            // 最后比较磁盘stamp，缩小与其他进程写入的竞争窗口
            if (Stamp(path) != diskStampBeforeSave) throw new IOException("保存前发现文件已变化，未覆盖磁盘内容。");
            // Text arrives with \n. Normalising \r\n first avoids doubled returns, so "a\r\nb\nc"
            // becomes "a\r\nb\r\nc".
            string output = LineEnding == "\r\n" ? text.Replace("\r\n", "\n").Replace("\n", "\r\n") : text;
            // GetBytes never writes a preamble, so the BOM is added by hand on the next line.
            var bytes = new UTF8Encoding(HasBom).GetBytes(output);
            if (HasBom) bytes = new byte[] { 0xef, 0xbb, 0xbf }.Concat(bytes).ToArray();
            // The same 24 MiB limit as ReadSnapshot, checked on the final bytes.
            if (bytes.LongLength > 24L * 1048576L) throw new IOException("保存后的MD超过24MiB上限，请减少内容、压缩图片或关闭内嵌模式。");
            // The old file is kept as .inklet-backups/<name>.bak. CurrentPath and CurrentStamp
            // change only after the write succeeds, so a failed save leaves them as they were.
            AtomicWrite(path, bytes, true); CurrentPath = path; CurrentStamp = Hash(bytes);
            // textHash是快速一致性元数据：对UTF-8 MD不反复扫描完整文件
            string textHash = !HasBom && LineEnding != "\r\n" ? CurrentStamp : TextHash(text);
            // This writes into the caller's annotations dictionary before serialising it.
            annotations["textHash"] = textHash;
            AtomicWrite(path + ".inklet.json", Utf8.GetBytes(Json.Serialize(annotations)), true);
            // Once the text is on disk, the recovery snapshot and journal are no longer needed.
            ClearRecovery();
            return new Dictionary<string, object> { { "name", Path.GetFileName(path) }, { "path", path }, { "hash", textHash } };
        }

        /// <summary>
        /// Writes a full recovery snapshot. A copy of the payload plus folder and format is
        /// serialised, wrapped with the SHA-256 of that JSON string, and written with a backup, so
        /// the previous snapshot survives as .inklet-backups/recovery.json.bak. The journal is
        /// deleted afterwards because its deltas were based on the old snapshot. If the process
        /// stops before that delete, Recovery skips journal entries whose revision isn't above the
        /// snapshot's.
        /// </summary>
        public void SaveRecovery(IDictionary<string, object> payload)
        {
            // Copied so the caller's dictionary isn't changed.
            payload = new Dictionary<string, object>(payload);
            payload["assetDirectory"] = RawSourceDirectory;
            payload["lineEnding"] = LineEnding;
            payload["hasBom"] = HasBom;
            string data = Json.Serialize(payload);
            var envelope = new { format = "InkletRecoveryV1", data = data, checksum = TextHash(data) };
            AtomicWrite(Path.Combine(DataDirectory, "recovery.json"), Utf8.GetBytes(Json.Serialize(envelope)), true);
            string journal = Path.Combine(DataDirectory, "recovery.jsonl");
            if (File.Exists(journal)) File.Delete(journal);
            recoveryState = new Dictionary<string, object>(payload);
            journalRecords = 0;
            journalIncomplete = false;
        }

        // 将增量记录还原为完整恢复载荷。任何几何或文档标识不符都视为陈旧记录。
        private Dictionary<string, object> ApplyRecoveryDelta(Dictionary<string, object> previous, IDictionary<string, object> delta)
        {
            // A delta applies only to the same documentId and to exactly the baseRevision it
            // names, and it must raise the revision. Any mismatch returns null, which callers
            // treat as needing a full snapshot or as the end of the usable journal.
            if (previous == null || !previous.ContainsKey("documentId") || !delta.ContainsKey("documentId") ||
                Convert.ToString(previous["documentId"]) != Convert.ToString(delta["documentId"])) return null;
            if (!previous.ContainsKey("revision") || !delta.ContainsKey("baseRevision") ||
                Convert.ToInt64(previous["revision"]) != Convert.ToInt64(delta["baseRevision"])) return null;
            if (Convert.ToInt64(delta["revision"]) <= Convert.ToInt64(delta["baseRevision"])) return null;
            // Each change is one splice that replaces text[from, to) with insert. For example
            // "hello" with from 1, to 4 and insert "a" becomes "hao".
            var change = (IDictionary<string, object>)delta["change"];
            string text = Convert.ToString(previous["text"]);
            int from = Convert.ToInt32(change["from"]), to = Convert.ToInt32(change["to"]);
            string insert = Convert.ToString(change["insert"]);
            // Keys missing from change throw KeyNotFoundException rather than returning null.
            if (from < 0 || to < from || to > text.Length) return null;
            var result = new Dictionary<string, object>(previous);
            result["text"] = text.Substring(0, from) + insert + text.Substring(to);
            // Only these keys come from the delta; all others keep the previous payload's values.
            foreach (string key in new[] { "revision", "annotations", "name", "path", "hash", "assetDirectory", "lineEnding", "hasBom" })
                if (delta.ContainsKey(key)) result[key] = delta[key];
            return result;
        }
        /// <summary>追加下一条增量；日志不可表达或达到阈值时退化为完整快照。</summary>
        public object AppendRecovery(IDictionary<string, object> payload)
        {
            // Loads the delta base from disk after construction or ReleaseRecoveryCache. With no
            // saved snapshot it stays null, and the caller is asked for a full one.
            if (recoveryState == null) recoveryState = Recovery() as Dictionary<string, object>;
            payload = new Dictionary<string, object>(payload);
            payload["assetDirectory"] = RawSourceDirectory;
            payload["lineEnding"] = LineEnding;
            payload["hasBom"] = HasBom;
            var merged = ApplyRecoveryDelta(recoveryState, payload);
            if (merged == null) return new { needsSnapshot = true };
            string path = Path.Combine(DataDirectory, "recovery.jsonl");
            // Compacts into a full snapshot after a damaged replay, after 100 lines, or once the
            // journal passes 4 MiB.
            bool compact = journalIncomplete || journalRecords >= 100 || File.Exists(path) && new FileInfo(path).Length > 4L * 1048576L;
            // SaveRecovery writes the merged payload, deletes the journal and resets both
            // counters.
            if (compact) SaveRecovery(merged);
            else
            {
                Directory.CreateDirectory(DataDirectory);
                // The delta itself is journaled, not the merged payload, as one checksummed JSON
                // line, so a torn last line shows up on replay.
                string data = Json.Serialize(payload);
                byte[] record = Utf8.GetBytes(Json.Serialize(new { data = data, checksum = TextHash(data) }) + "\n");
                // WriteThrough and Flush(true) put each record on disk before this method returns.
                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                { stream.Write(record, 0, record.Length); stream.Flush(true); }
                // The base moves forward only after the record has been written.
                recoveryState = merged;
                journalRecords++;
            }
            return new { persisted = true, documentId = payload["documentId"], revision = payload["revision"] };
        }
        public object Recovery()
        {
            // Tries the main snapshot first, then the backup AtomicWrite kept from the previous
            // SaveRecovery. The first readable one wins, and journal deltas are then replayed onto
            // it.
            string[] paths = {
                Path.Combine(DataDirectory, "recovery.json"),
                Path.Combine(DataDirectory, ".inklet-backups", "recovery.json.bak") };
            foreach (string path in paths)
            if (File.Exists(path)) try {
                var saved = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Utf8));
                // A payload without a format key is used as it stands; an envelope needs the right
                // format and checksum.
                if (saved.ContainsKey("format"))
                {
                    if (Convert.ToString(saved["format"]) != "InkletRecoveryV1") continue;
                    string data = Convert.ToString(saved["data"]);
                    // A checksum mismatch moves on to the backup copy.
                    if (TextHash(data) != Convert.ToString(saved["checksum"])) continue;
                    saved = Json.Deserialize<Dictionary<string, object>>(data);
                }
                // 旧格式或已损坏的恢复快照绝不能阻止安全的启动。
                if (!saved.ContainsKey("text") || !(saved["text"] is string)) continue;
                // Marks that the older backup snapshot was used.
                if (path == paths[1]) saved["recoveredPreviousSnapshot"] = true;
                string journalPath = Path.Combine(DataDirectory, "recovery.jsonl");
                // Counters restart for this replay.
                journalIncomplete = false; journalRecords = 0;
                if (File.Exists(journalPath))
                    using (var reader = new StreamReader(journalPath, Utf8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            try
                            {
                                var outer = Json.Deserialize<Dictionary<string, object>>(line);
                                string data = Convert.ToString(outer["data"]);
                                if (TextHash(data) != Convert.ToString(outer["checksum"])) throw new IOException();
                                var delta = Json.Deserialize<Dictionary<string, object>>(data);
                                // 完整快照能修复日志头；更旧的尾部损坏日志应停留在该快照上。
                                if (saved.ContainsKey("documentId") && Convert.ToString(saved["documentId"]) == Convert.ToString(delta["documentId"]) &&
                                    Convert.ToInt64(delta["revision"]) <= Convert.ToInt64(saved["revision"])) continue;
                                var merged = ApplyRecoveryDelta(saved, delta);
                                if (merged == null) throw new IOException();
                                saved = merged; journalRecords++;
                            }
                            catch { journalIncomplete = true; break; }
                    }
                if (journalIncomplete) saved["recoveredPartialJournal"] = true;
                // The replayed payload becomes the base for further appends.
                recoveryState = saved; return saved;
            } catch { continue; }
            return null;
        }
        public void ClearRecovery()
        {
            // Deletes the snapshot, its backup and the journal, then resets the in-memory base and
            // counters.
            string[] paths = {
                Path.Combine(DataDirectory, "recovery.json"),
                Path.Combine(DataDirectory, ".inklet-backups", "recovery.json.bak"),
                Path.Combine(DataDirectory, "recovery.jsonl") };
            foreach (string path in paths) if (File.Exists(path)) File.Delete(path);
            recoveryState = null; journalRecords = 0; journalIncomplete = false;
        }
        /// <summary>
        /// Frees memory only; the files stay, and the next AppendRecovery reloads them.
        /// </summary>
        public void ReleaseRecoveryCache()
        {
            recoveryState = null; pendingExternal = null;
        }
        /// <summary>恢复时修复路径/hash元数据并采纳保存的草稿目录。</summary>
        public void Recover(IDictionary<string, object> recovery)
        {
            // Starts with no path. It reattaches to the saved path only when the file still exists
            // and its text hash equals the recovered hash.
            CurrentPath = null; CurrentStamp = null;
            object value;
            string path = recovery.TryGetValue("path", out value) ? value as string : null;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Open adopts the file's BOM and line ending; the recovered values below then
                // override them.
                var opened = Open(path);
                string expectedHash = recovery.TryGetValue("hash", out value) ? value as string : null;
                if (expectedHash != Convert.ToString(opened["hash"])) { CurrentPath = null; CurrentStamp = null; }
            }
            // The saved draft folder is adopted only if it still exists.
            if (recovery.TryGetValue("assetDirectory", out value) && value is string && Directory.Exists((string)value))
                draftDirectory = (string)value;
            // Any value other than \r\n becomes \n.
            if (recovery.TryGetValue("lineEnding", out value)) LineEnding = Convert.ToString(value) == "\r\n" ? "\r\n" : "\n";
            if (recovery.TryGetValue("hasBom", out value) && value is bool) HasBom = (bool)value;
        }
        /// <summary>启动时清理旧的保存到事务目录的空草稿。
        /// 不删除非空用户目录，也不删除当前事务目录。</summary>
        public void CleanupOrphanDrafts()
        {
            // Deletes only empty folders under drafts other than this instance's own. The delete
            // isn't recursive and errors are swallowed, so folders with content or in use remain.
            string root = Path.Combine(DataDirectory, "drafts");
            if (!Directory.Exists(root)) return;
            try
            {
                foreach (string dir in Directory.GetDirectories(root))
                    if (!string.Equals(dir, draftDirectory, StringComparison.OrdinalIgnoreCase))
                        try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir, false); } catch { }
            }
            catch { }
        }
    }
}
