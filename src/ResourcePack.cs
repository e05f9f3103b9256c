using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Inklet {
    /// <summary>
    /// The page's files, packed as a zip archive in Inklet.resources beside the exe. WarmUp opens
    /// it ahead of time for the first ResourcePack of that path; Dispose closes it so an update
    /// can replace the file.
    /// </summary>
    public sealed class ResourcePack : IDisposable {
        static readonly object sync=new object();
        static readonly Dictionary<string,ZipArchive> warmed=new Dictionary<string,ZipArchive>(StringComparer.OrdinalIgnoreCase);
        static readonly HashSet<string> claimed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string,string> types=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
            {".html","text/html; charset=utf-8"},{".js","text/javascript; charset=utf-8"},{".mjs","text/javascript; charset=utf-8"},{".css","text/css; charset=utf-8"},
            {".json","application/json"},{".svg","image/svg+xml"},{".png","image/png"},{".jpg","image/jpeg"},{".gif","image/gif"},{".webp","image/webp"},
            {".ico","image/x-icon"},{".woff","font/woff"},{".woff2","font/woff2"},{".ttf","font/ttf"},{".wasm","application/wasm"},{".txt","text/plain; charset=utf-8"}};
        readonly object archiveLock=new object();
        ZipArchive archive;

        public static void WarmUp(string path){
            try{
                ZipArchive opened=ZipFile.OpenRead(path);
                // A pack already made for this path does not wait for the warmed archive, so a late one is closed.
                lock(sync){if(warmed.ContainsKey(path)||claimed.Contains(path))opened.Dispose();else warmed[path]=opened;}
            }catch(IOException){}catch(UnauthorizedAccessException){}catch(InvalidDataException){}
        }

        public ResourcePack(string path){
            lock(sync){if(warmed.TryGetValue(path,out archive))warmed.Remove(path);claimed.Add(path);}
            if(archive==null)archive=ZipFile.OpenRead(path);
        }

        /// <summary>The entry's bytes, or null when there is none; names that climb out of the archive find nothing.</summary>
        public Stream Open(string relative,out string mime){
            mime=null;
            if(string.IsNullOrEmpty(relative)||relative.Contains("..")||relative.Contains("\\")||relative.StartsWith("/",StringComparison.Ordinal))return null;
            lock(archiveLock){
                if(archive==null)throw new ObjectDisposedException("ResourcePack");
                ZipArchiveEntry entry=archive.GetEntry(relative);
                if(entry==null)return null;
                MemoryStream copy=new MemoryStream();
                using(Stream stream=entry.Open())stream.CopyTo(copy);
                copy.Position=0;
                if(!types.TryGetValue(Path.GetExtension(relative),out mime))mime="application/octet-stream";
                return copy;
            }
        }

        public void Dispose(){lock(archiveLock){if(archive!=null)archive.Dispose();archive=null;}}
    }
}
