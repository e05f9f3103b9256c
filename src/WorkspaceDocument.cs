/*
 * One open workspace document: its identity, path, state flags and its own FileStore, while Info
 * exposes only public fields.
 */
namespace Inklet
{
    public sealed class WorkspaceDocument
    {
        public string Id;
        public string Path; public string Name;
        public bool Dirty;
        public bool Loaded;
        public bool Recovered;
        internal string Owner;
        internal string IncomingOwner;
        internal FileStore Store;
        public object Info() => new { id = Id, path = Path, name = Name, dirty = Dirty, recovered = Recovered };
    }
}
