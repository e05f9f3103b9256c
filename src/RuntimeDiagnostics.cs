/*
 * Appends one JSON line per runtime diagnostic to a log under the data directory. When the next
 * line would push the log past MaximumBytes, it first rotates the log to a single .previous file.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Inklet {
    public sealed class RuntimeDiagnostic {
        public string TimeUtc { get; set; }
        public string AppVersion { get; set; }
        public string WebViewVersion { get; set; }
        public string Kind { get; set; }
        public string Reason { get; set; }
        public int? ExitCode { get; set; }
        /// <summary>
        /// The cast to uint makes negative exit codes print in unsigned form, so -1 becomes
        /// 0xFFFFFFFF.
        /// </summary>
        public string ExitCodeHex { get { return ExitCode.HasValue ? "0x" + ((uint)ExitCode.Value).ToString("X8") : null; } }
        public bool Dirty { get; set; }
        public int DocumentLength { get; set; }
        public bool SearchActive { get; set; }
        public int QueryLength { get; set; }
        public int MatchCount { get; set; }
    }

    public sealed class RuntimeDiagnostics {
        public const int MaximumBytes = 262144;
        public readonly string LogPath;
        private readonly object sync = new object();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public RuntimeDiagnostics(string dataDirectory) { LogPath = Path.Combine(dataDirectory, "diagnostics", "runtime.jsonl"); }

        public void Append(RuntimeDiagnostic entry) {
            // Any TimeUtc set by the caller is replaced with the current UTC time in round-trip
            // format.
            entry.TimeUtc = DateTimeOffset.UtcNow.ToString("O");
            byte[] bytes = new UTF8Encoding(false).GetBytes(json.Serialize(entry) + "\n");
            // A single record above the cap is refused before any file is touched.
            if (bytes.Length > MaximumBytes) throw new IOException("诊断记录过长。");
            lock (sync) {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Example: a 262000-byte log plus a 300-byte record exceeds 262144. The log is
                // renamed to runtime.jsonl.previous, replacing the older one, and the record
                // starts a fresh file.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length + bytes.Length > MaximumBytes) {
                    string previous = LogPath + ".previous";
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(LogPath, previous);
                }
                using (FileStream stream = new FileStream(LogPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096,
                    FileOptions.WriteThrough)) {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
        }
    }
}
