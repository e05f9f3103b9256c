/*
 * Keeps a newest-first list of opened Markdown files as JSON in the data directory, capped at
 * MaximumEntries. ReadCached loads the main file or, failing that, a backup copy, filters entries
 * through Valid and caches only the main file's result, keyed on its write time and length. Read
 * hands out copies, Record prepends an entry and rewrites the file, and Resolve maps an id back to
 * a path that still exists. All cache access runs under sync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Inklet {
    public sealed class OpenHistory {
        public const int MaximumEntries = 200;
        private readonly object sync = new object();
        private readonly string directory;
        /// <summary>
        /// The 2097152 limit equals the file-size check in ReadCached, so any file that passes that
        /// check fits the serializer.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2097152 };
        private List<OpenHistoryEntry> cachedEntries;
        /// <summary>
        /// Together with cachedLength, -1 marks that no main-file list is cached.
        /// </summary>
        private long cachedWriteTicks = -1;
        private long cachedLength = -1;

        public OpenHistory(string dataDirectory) { directory = dataDirectory; }

        /// <summary>
        /// Callers must hold sync. It returns the cached list itself, not a copy.
        /// </summary>
        private List<OpenHistoryEntry> ReadCached()
        {
            string file = Path.Combine(directory, "open-history.json");
            var info = new FileInfo(file);
            if (cachedEntries != null && info.Exists)
            {
                // A cache hit needs both the write time and the length to match the stamp; a
                // change to either forces a re-read.
                if (info.LastWriteTimeUtc.Ticks == cachedWriteTicks && info.Length == cachedLength) return cachedEntries;
            }
            // The backup is tried only when the main file is absent, over the size limit,
            // unreadable or not a JSON list.
            foreach (string candidate in new[] { file, Path.Combine(directory, ".inklet-backups", "open-history.json.bak") })
            {
                if (File.Exists(candidate))
                {
                    try
                    {
                        var candidateInfo = new FileInfo(candidate);
                        if (candidateInfo.Length > 2097152) continue;
                        var entries = json.Deserialize<List<OpenHistoryEntry>>(File.ReadAllText(candidate, Encoding.UTF8));
                        if (entries == null) continue;
                        var valid = entries.Where(entry => Valid(entry)).Take(MaximumEntries).ToList();
                        // A backup result is returned but not cached, so the next call reads from
                        // disk again.
                        if (string.Equals(candidate, file, StringComparison.OrdinalIgnoreCase))
                        {
                            cachedEntries = valid;
                            cachedWriteTicks = candidateInfo.LastWriteTimeUtc.Ticks;
                            cachedLength = candidateInfo.Length;
                        }
                        return valid;
                    }
                    catch (IOException) { continue; }
                    catch (UnauthorizedAccessException) { continue; }
                    catch (ArgumentException) { continue; }
                    catch (InvalidOperationException) { continue; }
                }
            }
            // Neither candidate gave a list, so the cache is cleared and an empty list is
            // returned.
            cachedEntries = null;
            cachedWriteTicks = -1;
            cachedLength = -1;
            return new List<OpenHistoryEntry>();
        }
        public List<OpenHistoryEntry> Read()
        {
            lock (sync)
            {
                return new List<OpenHistoryEntry>(ReadCached());
            }
        }

        /// <summary>
        /// Requires a non-blank Id, Path and Name, an OpenedAt that parses as a date, and a rooted
        /// path ending in .md or .markdown, so a relative notes.md is rejected. As a side effect it
        /// rewrites Path to its full form.
        /// </summary>
        private static bool Valid(OpenHistoryEntry entry) {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Id) || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Name)) return false;
            DateTimeOffset ignored;
            if (!DateTimeOffset.TryParse(entry.OpenedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out ignored)) return false;
            try {
                string extension = Path.GetExtension(entry.Path);
                if (!Path.IsPathRooted(entry.Path) || !(extension.Equals(".md", StringComparison.OrdinalIgnoreCase) ||
                    extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase))) return false;
                entry.Path = Path.GetFullPath(entry.Path);
                return true;
            }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Every call adds a new entry, even for a path already listed. A path without a .md or
        /// .markdown extension is silently skipped.
        /// </summary>
        public void Record(string path) {
            path = Path.GetFullPath(path);
            OpenHistoryEntry entry = new OpenHistoryEntry { Id = Guid.NewGuid().ToString("N"), Path = path, Name = Path.GetFileName(path),
                OpenedAt = DateTimeOffset.UtcNow.ToString("O") };
            if (!Valid(entry)) return;
            lock (sync)
            {
                var entries = new List<OpenHistoryEntry>(ReadCached());
                entries.Insert(0, entry);
                // With 200 stored entries, the insert gives 201 and RemoveRange(200, 1) drops the
                // oldest.
                if (entries.Count > MaximumEntries) entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
                string file = Path.Combine(directory, "open-history.json");
                FileStore.AtomicWrite(file, new UTF8Encoding(false).GetBytes(json.Serialize(entries)), true);
                var info = new FileInfo(file);
                // Stamping the cache with the just-written file's time and length lets the next
                // ReadCached skip the disk.
                cachedEntries = entries;
                cachedWriteTicks = info.Exists ? info.LastWriteTimeUtc.Ticks : -1;
                cachedLength = info.Exists ? info.Length : -1;
            }
        }

        public string Resolve(string id) {
            OpenHistoryEntry entry;
            lock (sync)
            {
                // Ids compare ordinally. A missing id throws IOException, and an entry whose file
                // is gone throws FileNotFoundException.
                entry = ReadCached().FirstOrDefault(candidate => candidate.Id == id);
            }
            if (entry == null) throw new IOException("该历史记录已不存在，请刷新列表。");
            if (!File.Exists(entry.Path)) throw new FileNotFoundException("原地址无该文件。\n" + entry.Path, entry.Path);
            return entry.Path;
        }
    }
}
