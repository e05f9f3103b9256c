/*
 * Keeps one saved reading position per Markdown file in a JSON list inside the data directory,
 * with the most recently recorded file first and at most 500 entries. Reads go through ReadAll,
 * which reuses an in-memory list while the primary file's write time and length are unchanged, and
 * otherwise reloads it. If the primary file cannot be used, ReadAll falls back to the backup copy.
 * Record validates an entry and stamps it with the current time. It puts the entry at the front,
 * trims the list, writes the file atomically and refreshes the cache. Read and Record both hold
 * the same lock around ReadAll and the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Inklet {
public sealed class OpenHistoryEntry {
    public string Id { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public string OpenedAt { get; set; }
}

public sealed class ReadingPosition {
    public string Path { get; set; }
    public string Hash { get; set; }
    public int SourcePosition { get; set; }
    public string Heading { get; set; }
    public int HeadingLevel { get; set; }
    public int HeadingOccurrence { get; set; }
    public double BlockProgress { get; set; }
    public bool HasTextAnchor { get; set; }
    public double TextProgress { get; set; }
    public string ActivePane { get; set; }
    public double FallbackScrollTop { get; set; }
    public string UpdatedAt { get; set; }
}

public sealed class ReadingHistory {
    public const int MaximumEntries = 500;
    private readonly string directory;
    private List<ReadingPosition> cachedEntries;
    private readonly object sync = new object();
    /// <summary>
    /// Matches the 2 MB size limit ReadAll applies to files before reading them.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
    /// <summary>
    /// -1 marks the cache as unset. Together with cachedLength, it detects an outside change to the
    /// primary file.
    /// </summary>
    private long cachedWriteTicks = -1;
    private long cachedLength = -1;

    public ReadingHistory(string dataDirectory) {
        directory = dataDirectory;
    }

    /// <summary>
    /// Besides checking ranges, this rewrites entry.Path to its full form. Entries that pass are
    /// therefore compared by normalized path, so "C:\a\..\b.md" and "C:\b.md" count as the same
    /// file. Hash is optional, but when present it must be 64 hex characters.
    /// </summary>
    private static bool Valid(ReadingPosition entry) {
        // 24 * 1024 * 1024 is the same 24 MB ceiling WorkspaceStore.Add puts on file size.
        if (entry == null || string.IsNullOrWhiteSpace(entry.Path) || entry.SourcePosition < 0 || entry.SourcePosition > 24 * 1024 * 1024) { return false; }
        if (entry.HeadingLevel < 0 || entry.HeadingLevel > 6 || entry.HeadingOccurrence < 0 || entry.HeadingOccurrence > 100000) { return false; }
        if (entry.Heading != null && entry.Heading.Length > 512) { return false; }
        if (double.IsNaN(entry.BlockProgress) || double.IsInfinity(entry.BlockProgress) || entry.BlockProgress < 0 || entry.BlockProgress > 1) { return false; }
        if (double.IsNaN(entry.TextProgress) || double.IsInfinity(entry.TextProgress) || entry.TextProgress < 0 || entry.TextProgress > 1) { return false; }
        if (double.IsNaN(entry.FallbackScrollTop) || double.IsInfinity(entry.FallbackScrollTop) || entry.FallbackScrollTop < 0 || entry.FallbackScrollTop > 1000000000) { return false; }
        if (entry.ActivePane != "source" && entry.ActivePane != "rich") { return false; }
        DateTimeOffset timestamp;
        if (!DateTimeOffset.TryParse(entry.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp)) { return false; }
        if (!string.IsNullOrEmpty(entry.Hash) && (entry.Hash.Length != 64 || entry.Hash.Any(character => !Uri.IsHexDigit(character)))) { return false; }
        try {
            string extension = Path.GetExtension(entry.Path);
            // Only absolute paths ending in .md or .markdown (any letter case) are kept. Path
            // methods throw ArgumentException for malformed paths, and the catch below treats that
            // as invalid.
            if (!Path.IsPathRooted(entry.Path) || (!extension.Equals(".md", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".markdown", StringComparison.OrdinalIgnoreCase))) { return false; }
            entry.Path = Path.GetFullPath(entry.Path);
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    private List<ReadingPosition> ReadAll() {
        string primary = Path.Combine(directory, "reading-positions.json");
        FileInfo primaryInfo = new FileInfo(primary);
        // The cache is used only when the primary file still exists and both its tick count and
        // its length match the values recorded at load or write time.
        if (cachedEntries != null && primaryInfo.Exists && primaryInfo.LastWriteTimeUtc.Ticks == cachedWriteTicks && primaryInfo.Length == cachedLength) {
            return cachedEntries;
        }
        // The backup is tried only when the primary file is missing, over 2 MB, deserializes to
        // null, or throws one of the caught exceptions.
        string[] files = { primary, Path.Combine(directory, ".inklet-backups", "reading-positions.json.bak") };
        foreach (string file in files) {
            if (!File.Exists(file)) { continue; }
            try {
                FileInfo info = new FileInfo(file);
                if (info.Length > 2 * 1024 * 1024) { continue; }
                List<ReadingPosition> loaded = json.Deserialize<List<ReadingPosition>>(File.ReadAllText(file, Encoding.UTF8));
                if (loaded != null) {
                    // Invalid entries are dropped. Among duplicates of one path (ignoring case),
                    // the first is kept. Since Record inserts at index 0, that first entry is the
                    // newest.
                    List<ReadingPosition> entries = loaded.Where(Valid).GroupBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).Take(MaximumEntries).ToList();
                    // Only a list from the primary file is cached. A list from the backup is
                    // returned uncached, so the next call tries the primary again.
                    if (string.Equals(file, primary, StringComparison.OrdinalIgnoreCase)) {
                        cachedEntries = entries;
                        cachedWriteTicks = info.LastWriteTimeUtc.Ticks;
                        cachedLength = info.Length;
                    }
                    return entries;
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
        }
        // When neither file yields a list, the cache is cleared and an empty list is returned.
        cachedEntries = null;
        cachedWriteTicks = -1;
        cachedLength = -1;
        return new List<ReadingPosition>();
    }

    public ReadingPosition Read(string path) {
        if (string.IsNullOrWhiteSpace(path)) { return null; }
        // Normalized the same way Valid normalizes stored paths, so the case-insensitive
        // comparison below matches either spelling.
        path = Path.GetFullPath(path);
        lock (sync) { return ReadAll().FirstOrDefault(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase)); }
    }

    public void Record(ReadingPosition entry) {
        if (entry == null || string.IsNullOrWhiteSpace(entry.Path)) { throw new ArgumentException("Reading position requires a saved Markdown path."); }
        entry.Path = Path.GetFullPath(entry.Path);
        // The caller's UpdatedAt is always replaced, so Valid's timestamp check always sees a
        // round-trip ("O") UTC value.
        entry.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
        if (!Valid(entry)) { throw new ArgumentException("Invalid reading position."); }
        lock (sync) {
            // A copy, so a failed write leaves the cached list as it is on disk.
            List<ReadingPosition> entries = new List<ReadingPosition>(ReadAll());
            entries.RemoveAll(previous => string.Equals(previous.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
            entries.Insert(0, entry);
            // For example, with 500 stored entries and a new path, the count becomes 501 and the
            // single oldest entry at index 500 is dropped.
            if (entries.Count > MaximumEntries) { entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries); }
            string file = Path.Combine(directory, "reading-positions.json");
            FileStore.AtomicWrite(file, new UTF8Encoding(false).GetBytes(json.Serialize(entries)), true);
            FileInfo written = new FileInfo(file);
            cachedEntries = entries;
            // Taking the stats from the file just written lets the next ReadAll hit the cache. If
            // the file is somehow missing, -1 forces a reload.
            cachedWriteTicks = written.Exists ? written.LastWriteTimeUtc.Ticks : -1;
            cachedLength = written.Exists ? written.Length : -1;
        }
    }
}
}
