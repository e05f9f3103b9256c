/*
 * Holds the fields of one parsed update manifest. ToDictionary flattens them into the manifest's
 * camel-case names for the page and adds the running version passed in. RsaSignature is the one
 * field left out of the dictionary.
 */
using System.Collections.Generic;

namespace Inklet {
    /// <summary>An update manifest as AutoUpdater.ParseManifestJson reads it.</summary>
    public sealed class UpdateManifestInfo {
        public string ProductId;
        public string LatestVersion;
        public string PublishedAt;
        public string Summary;
        public string ExeUrl;
        public string FallbackExeUrl;
        public string WebUrl;
        public string RepoUrl;
        public long SizeBytes;
        public string Sha256;
        public string RsaSignature;
        /// <summary>
        /// Filled in place; ToDictionary copies it to an array, so later edits do not change a
        /// dictionary already handed out.
        /// </summary>
        public readonly List<string> Changelog=new List<string>();
        /// <summary>The manifest for the page, under the names the manifest JSON uses.</summary>
        public Dictionary<string,object> ToDictionary(string currentVersion){
            return new Dictionary<string,object>{
                {"productId",ProductId},{"latestVersion",LatestVersion},{"publishedAt",PublishedAt},{"summary",Summary},
                {"changelog",Changelog.ToArray()},{"exeUrl",ExeUrl},{"fallbackExeUrl",FallbackExeUrl},{"webUrl",WebUrl},
                {"repoUrl",RepoUrl},{"sizeBytes",SizeBytes},{"sha256",Sha256},{"currentVersion",currentVersion}};
        }
    }
}
