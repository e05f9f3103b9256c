/*
 * Tracks the documents open in the workspace, each with its own folder under "workspace" named by
 * a 32-digit GUID, and lists them in index.json. The root instance (no owner) sees every document.
 * ForWindow creates per-window views that share the same dictionary and see only documents they
 * own or that are being handed to them. Moving a document between windows takes two steps:
 * StageMove marks the target, then CommitMove or CancelMove resolves it. Changes to the set of
 * documents or their dirty state rewrite the index. Session snapshots and recovery copies live in
 * each document's folder through a lazily created FileStore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Inklet {
public sealed class WorkspaceStore {
    /// <summary>
    /// The second argument makes decoding throw on invalid UTF-8 instead of substituting
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    private readonly FileStore host;
    private readonly string directory;
    /// <summary>
    /// Shared by reference between the root instance and every window view. The move methods rely
    /// on ReferenceEquals of this dictionary to confirm that two views belong to the same
    /// workspace.
    /// </summary>
    private readonly Dictionary<string, WorkspaceDocument> documents = new Dictionary<string, WorkspaceDocument>();
    private readonly string owner;

    public WorkspaceStore(FileStore hostStore) {
        host = hostStore;
        directory = Path.Combine(host.DataDirectory, "workspace");
        Directory.CreateDirectory(directory);
        string index = Path.Combine(directory, "index.json");
        if (!File.Exists(index)) { return; }
        // Only documents whose folder still holds a recovery file or its backup are restored. They
        // come back dirty and recovered with no owner, so the first window to call ClaimRecovered
        // takes them.
        Dictionary<string, object> root = host.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(index, Utf8));
        if (Convert.ToInt32(root["version"]) != 1) { throw new IOException("工作空间记录版本不支持，原恢复数据已保留。"); }
        foreach (Dictionary<string, object> item in (System.Collections.IEnumerable)root["documents"]) {
            string id = Convert.ToString(item["id"]);
            ValidateId(id);
            string folder = Path.Combine(directory, id);
            if (File.Exists(Path.Combine(folder, "recovery.json")) || File.Exists(Path.Combine(folder, ".inklet-backups", "recovery.json.bak"))) {
                documents[id] = new WorkspaceDocument {
                    Id = id,
                    Path = item["path"] as string,
                    Name = Convert.ToString(item["name"]),
                    Dirty = true,
                    Recovered = true
                };
            }
        }
    }

    /// <summary>
    /// Accepts only the 32-character "N" GUID format. Ids are used directly as folder names under
    /// the workspace directory.
    /// </summary>
    private static void ValidateId(string id) {
        Guid parsed;
        if (id == null || id.Length != 32 || !Guid.TryParseExact(id, "N", out parsed)) { throw new IOException("文档身份无效。"); }
    }

    private WorkspaceStore(WorkspaceStore shared, string windowId) {
        host = shared.host;
        directory = shared.directory;
        documents = shared.documents;
        owner = windowId;
    }

    public WorkspaceStore ForWindow(string windowId) {
        ValidateId(windowId);
        return new WorkspaceStore(this, windowId);
    }

    /// <summary>
    /// A window sees its own documents plus any staged to move to it. The root view (owner null)
    /// sees all.
    /// </summary>
    private bool Visible(WorkspaceDocument item) {
        return owner == null || item.Owner == owner || item.IncomingOwner == owner;
    }

    public WorkspaceDocument[] Documents { get { return documents.Values.Where(Visible).ToArray(); } }

    public object[] List() {
        return Documents.Select(item => item.Info()).ToArray();
    }

    public void ClaimRecovered() {
        if (owner == null) { return; }
        // Hands every ownerless document, such as those restored by the constructor, to this
        // window. It does nothing on the root view.
        foreach (WorkspaceDocument item in documents.Values.Where(item => item.Owner == null)) { item.Owner = owner; }
    }

    /// <summary>
    /// Searches every document regardless of window, so callers can detect a file open elsewhere.
    /// </summary>
    public WorkspaceDocument FindPath(string path) {
        string full = Path.GetFullPath(path);
        return documents.Values.FirstOrDefault(item => string.Equals(item.Path, full, StringComparison.OrdinalIgnoreCase));
    }

    public string OwnerOf(string id) { return Get(id).Owner; }

    public WorkspaceDocument Get(string id) {
        WorkspaceDocument result;
        // Unknown ids and documents belonging to another window are reported the same way.
        if (id == null || !documents.TryGetValue(id, out result) || !Visible(result)) { throw new IOException("文档已关闭或不属于当前窗口。"); }
        return result;
    }

    /// <summary>
    /// A document being moved is read-only for both windows until the move is committed or
    /// cancelled. On the root view only that check applies.
    /// </summary>
    public void EnsureWritable(string id) {
        WorkspaceDocument document = Get(id);
        if (document.IncomingOwner != null) { throw new IOException("文档正在移交窗口，请稍后再试。"); }
        if (owner != null && document.Owner != owner) { throw new IOException("当前窗口不能修改此文档。"); }
    }

    public void StageMove(string id, WorkspaceStore destination) {
        EnsureWritable(id);
        // The destination must share this workspace, be a window view, and differ from the current
        // owner. After this call the destination can see the document but not write to it.
        if (!ReferenceEquals(documents, destination.documents) || destination.owner == null || destination.owner == owner) { throw new IOException("目标窗口无效。"); }
        Get(id).IncomingOwner = destination.owner;
    }

    public void CommitMove(string id, WorkspaceStore destination) {
        WorkspaceDocument document = Get(id);
        // Fails if the move was cancelled or restaged in the meantime. After commit, the source
        // window no longer sees the document.
        if (!ReferenceEquals(documents, destination.documents) || document.IncomingOwner != destination.owner) { throw new IOException("文档移交状态已失效。"); }
        document.Owner = destination.owner;
        document.IncomingOwner = null;
    }

    public void CancelMove(string id, WorkspaceStore destination) {
        WorkspaceDocument document = Get(id);
        // Does nothing silently when the staged target differs, so a late cancel cannot undo a
        // different move.
        if (ReferenceEquals(documents, destination.documents) && document.IncomingOwner == destination.owner) { document.IncomingOwner = null; }
    }

    public FileStore Store(string id) {
        WorkspaceDocument document = Get(id);
        // Created on first use and kept on the document, so every call for one id works with the
        // same FileStore.
        if (document.Store == null) { document.Store = new FileStore(Path.Combine(directory, id), host.DataDirectory, true, host.History); }
        return document.Store;
    }

    private void WriteIndex(IEnumerable<WorkspaceDocument> entries) {
        // The version field written here must stay 1, because the constructor rejects any other
        // value.
        FileStore.AtomicWrite(Path.Combine(directory, "index.json"), Utf8.GetBytes(host.Json.Serialize(new { version = 1, documents = entries.Select(item => item.Info()).ToArray() })), true);
    }

    public WorkspaceDocument Add(string path) {
        if (path != null) {
            path = Path.GetFullPath(path);
            // Reopening a path already open in this window returns the same document without
            // writing the index. A path owned by another window is refused.
            WorkspaceDocument existing = documents.Values.FirstOrDefault(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing != null) {
                if (!Visible(existing)) { throw new IOException("文件已在其他窗口打开。"); }
                return existing;
            }
            FileInfo info = new FileInfo(path);
            if (!info.Exists) { throw new FileNotFoundException("文件不存在。", path); }
            // 24L << 20 is 25,165,824 bytes, the same 24 MB limit ReadingHistory applies to
            // positions.
            if (info.Length > 24L << 20) { throw new IOException("当前版本支持不超过 24 MB 的 Markdown 文件。"); }
        }
        WorkspaceDocument document = new WorkspaceDocument {
            Id = Guid.NewGuid().ToString("N"),
            Path = path,
            Name = path == null ? "未命名.md" : Path.GetFileName(path),
            Owner = owner
        };
        documents.Add(document.Id, document);
        // If the index cannot be written, the new entry is removed again so memory and disk still
        // agree.
        try { WriteIndex(documents.Values); }
        catch { documents.Remove(document.Id); throw; }
        return document;
    }

    public Dictionary<string, object> Load(string id) {
        WorkspaceDocument document = Get(id);
        // A loaded document with unsaved edits is not reopened from disk. Recovered documents are
        // allowed because their text comes from the recovery copy.
        if (document.Loaded && document.Dirty && !document.Recovered) { throw new IOException("文档已有未保存内容，请恢复已有会话。"); }
        Dictionary<string, object> result;
        if (document.Recovered) {
            FileStore store = Store(id);
            Dictionary<string, object> recovery = store.Recovery() as Dictionary<string, object>;
            if (recovery == null) { throw new IOException("恢复副本无法读取，原数据已保留。"); }
            store.Recover(recovery);
            // The recovered store decides the current path, which may differ from the one in the
            // index.
            document.Path = store.CurrentPath;
            recovery["path"] = document.Path;
            recovery["id"] = id;
            recovery["restored"] = true;
            result = recovery;
        } else if (document.Path == null) {
            result = new Dictionary<string, object> { { "id", id }, { "name", document.Name }, { "path", null }, { "text", "" } };
        } else {
            FileStore store = Store(id);
            Dictionary<string, object> opened = store.Open(document.Path);
            opened["id"] = id;
            result = opened;
        }
        // Recovered is not cleared here. Only Save resets it, so a later Load of the same document
        // takes the recovery branch again.
        document.Loaded = true;
        return result;
    }

    public void MarkDirty(string id, bool dirty) {
        EnsureWritable(id);
        WorkspaceDocument document = Get(id);
        // Skipping unchanged values avoids an index write. On a failed write the old flag is
        // restored and the error is rethrown.
        if (document.Dirty == dirty) { return; }
        bool old = document.Dirty;
        document.Dirty = dirty;
        try { WriteIndex(documents.Values); }
        catch { document.Dirty = old; throw; }
    }

    public void ValidateDestination(string id, string path) {
        EnsureWritable(id);
        path = Path.GetFullPath(path);
        // Checked across all windows, so two documents never save to the same file.
        if (documents.Values.Any(item => item.Id != id && string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase))) { throw new IOException("目标文件已在工作空间打开，请先切换到该文件处理，或选择其他文件名。"); }
    }

    public Dictionary<string, object> Save(string id, string path, string text, IDictionary<string, object> annotations, IEnumerable<string> resources) {
        ValidateDestination(id, path);
        Dictionary<string, object> result = Store(id).Save(path, text, annotations, resources);
        WorkspaceDocument document = Get(id);
        // Path and name come from the store's result rather than the requested path, since the
        // store reports what it actually wrote.
        document.Path = Convert.ToString(result["path"]);
        document.Name = Convert.ToString(result["name"]);
        document.Dirty = false;
        document.Recovered = false;
        WriteIndex(documents.Values);
        result["documentId"] = id;
        return result;
    }

    public object SaveSession(string id, Dictionary<string, object> snapshot) {
        EnsureWritable(id);
        if (Convert.ToString(snapshot["documentId"]) != id || Convert.ToInt32(snapshot["version"]) != 1) { throw new IOException("会话与文档不匹配。"); }
        Dictionary<string, object> session = (Dictionary<string, object>)snapshot["session"];
        Dictionary<string, object> info = (Dictionary<string, object>)snapshot["info"];
        long revision = Convert.ToInt64(session["revision"]);
        // Dirty means the session revision differs from the last saved one. For example, revision
        // 7 with savedRevision 5 is dirty, and 7 with 7 is clean.
        bool dirty = Convert.ToInt64(snapshot["savedRevision"]) != revision;
        string data = host.Json.Serialize(snapshot);
        // The snapshot is serialized once and wrapped with its TextHash. ReadSession recomputes
        // the hash over the same string.
        byte[] envelope = Utf8.GetBytes(host.Json.Serialize(new { version = 1, data, checksum = FileStore.TextHash(data) }));
        string destination = Path.Combine(Store(id).DataDirectory, "session.json");
        // This document's own session.json is excluded because it is about to be replaced, so only
        // other documents' caches count toward the total.
        long currentCache = Directory.GetFiles(directory, "session.json", SearchOption.AllDirectories).Where(path => path != destination).Sum(path => new FileInfo(path).Length);
        // Limits are 64 << 20 = 67,108,864 bytes per envelope and 512L << 20 = 536,870,912 bytes
        // across all sessions. For example, 500 MB of other sessions plus a 20 MB envelope is
        // refused.
        if (envelope.Length > 64 << 20 || currentCache + envelope.Length > 512L << 20) { throw new IOException("文档缓存已达到保护上限，请保存并关闭部分文件后再试；当前内容未释放。"); }
        FileStore.AtomicWrite(destination, envelope, false);
        if (dirty) {
            // A recovery copy is written only while there are unsaved changes. A clean session
            // relies on the saved file.
            Store(id).SaveRecovery(new Dictionary<string, object> { { "documentId", id }, { "revision", revision }, { "text", session["source"] }, { "name", info["name"] }, { "path", info["path"] }, { "hash", info["hash"] }, { "annotations", snapshot.ContainsKey("annotations") ? snapshot["annotations"] : null } });
        }
        MarkDirty(id, dirty);
        Store(id).ReleaseRecoveryCache();
        return new { persisted = true, documentId = id, revision };
    }

    public object ReadSession(string id) {
        // Only visibility is checked, not writability, so a window can read a document while it is
        // being moved to it.
        Get(id);
        string file = Path.Combine(Store(id).DataDirectory, "session.json");
        if (!File.Exists(file)) { throw new IOException("文档缓存不存在，未覆盖当前文档。"); }
        Dictionary<string, object> envelope = host.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file, Utf8));
        string data = Convert.ToString(envelope["data"]);
        // The checksum is verified on the raw string before the inner snapshot is parsed.
        if (FileStore.TextHash(data) != Convert.ToString(envelope["checksum"])) { throw new IOException("文档缓存校验失败，原数据已保留。"); }
        Dictionary<string, object> snapshot = host.Json.Deserialize<Dictionary<string, object>>(data);
        if (Convert.ToString(snapshot["documentId"]) != id) { throw new IOException("文档缓存身份不匹配。"); }
        return snapshot;
    }

    public void Close(string[] ids, bool discard) {
        // Every id is checked before anything changes, so one refusal leaves all the documents
        // open.
        foreach (string id in ids) {
            EnsureWritable(id);
            if (Get(id).Dirty && !discard) { throw new IOException("仍有未保存文档，关闭已取消。"); }
        }
        HashSet<string> selected = new HashSet<string>(ids);
        // The index is rewritten without the closed documents before they leave memory. If that
        // write throws, nothing is removed.
        WriteIndex(documents.Values.Where(item => !selected.Contains(item.Id)));
        foreach (string id in ids) {
            documents.Remove(id);
            string folder = Path.Combine(directory, id);
            // A failure to delete a folder is ignored. CleanupOrphanFolders later removes such
            // leftovers unless they still hold a recovery file.
            if (Directory.Exists(folder)) {
                try { Directory.Delete(folder, true); }
                catch (DirectoryNotFoundException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public void CleanupOrphanFolders() {
        if (!Directory.Exists(directory)) { return; }
        HashSet<string> known = new HashSet<string>(documents.Keys, StringComparer.OrdinalIgnoreCase);
        try {
            foreach (string folder in Directory.GetDirectories(directory)) {
                string id = Path.GetFileName(folder);
                // Folders that are still open, or that hold a recovery file or its backup, are
                // kept. index.json is a file, so the directory listing never includes it.
                if (known.Contains(id) || File.Exists(Path.Combine(folder, "recovery.json")) || File.Exists(Path.Combine(folder, ".inklet-backups", "recovery.json.bak"))) { continue; }
                try { Directory.Delete(folder, true); }
                catch { }
            }
        }
        catch { }
    }

    public WorkspaceDocument ImportLegacyRecovery() {
        // Moves a recovery copy kept by the host store into a new untitled workspace document.
        Dictionary<string, object> recovery = host.Recovery() as Dictionary<string, object>;
        if (recovery == null) { return null; }
        // Add(null) creates the entry and writes the index with this view's owner.
        WorkspaceDocument document = Add(null);
        document.Name = recovery.ContainsKey("name") ? Convert.ToString(recovery["name"]) : "未命名.md";
        document.Path = recovery.ContainsKey("path") ? recovery["path"] as string : null;
        recovery["documentId"] = document.Id;
        // Recover and then SaveRecovery place the copy in the new document's own folder, stamped
        // with its new id.
        Store(document.Id).Recover(recovery);
        Store(document.Id).SaveRecovery(recovery);
        // Marking dirty and recovered makes Load take the recovery branch, and the constructor
        // restores the document after a restart.
        MarkDirty(document.Id, true);
        document.Recovered = true;
        // The host's copy is cleared only after the new folder holds its own recovery copy.
        host.ClearRecovery();
        return document;
    }
}
}
