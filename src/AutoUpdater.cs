/*
 * Checks a JSON release manifest for a newer version of this product, and on request downloads the
 * package, checks it and swaps it into the program's folder. CheckForUpdate walks the manifest
 * endpoints through FetchText, ParseManifestJson and IsVersionNewer, and returns the first
 * matching manifest that is newer. DownloadVerifyAndApplyUpdate takes that manifest through an
 * optional RSA check, a download to a ".new_" temp file, a SHA-256 comparison and a magic-byte
 * check, then calls the zip or single-exe apply path. Both apply paths move existing files to
 * ".old_*" backups first and restore them on failure, and CleanupStaleUpdateBackups deletes those
 * leftovers on a later start. The only shared state is the constants and the process-wide
 * ServicePointManager protocol flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Inklet
{
    public static class AutoUpdater
    {
        /// <summary>
        /// Default current version for CheckForUpdate, also sent in both User-Agent strings.
        /// </summary>
        public const string CurrentAppVersion = "0.11.24"; 
        /// <summary>
        /// Matched case-insensitively against a manifest's productId, and the default product in
        /// BuildSignaturePayload.
        /// </summary>
        public const string ProductId = "inklet";
        public const string ProductAnchorUrl = "https://updates.example/inklet/";
        /// <summary>
        /// The key VerifyRsaSignature uses when it gets none; DownloadVerifyAndApplyUpdate always
        /// passes this one explicitly.
        /// </summary>
        public const string AuthorRsaPublicKeyXml = "<RSAKeyValue><Modulus>vXYD5Dbb3pu7J3nzutznvDtcpByz45Gk9aVaYTePyS2D4e+W7Pa7GihrGl53YgAkIJDW/YxsLg9cpJ2nn2R2gyc22TAI4rgyiML5BOcDeYe7Rnt1KYyLz7sTZJxWrFNbFRex6PwTluh2XFPRoAMv+95C4tkfTkt044fv/HGZvgme993TbWgDTdnAHGHIxYXzsus58lwIYpiXD6v71s5/sWcrQE9Qae3aL2WbrRenMVIv9oeqNAFdY/HFf0vQTTo2xobHI6gda8C2YKCCJnz6rifSFa0zRa2w3rw4BwceKr/4hSJUyjxpkEKkrk00mD3vsHpd//sb8YoIfAXB9ILCkQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // 更新清单兜底节点（按顺序依次尝试）
        public static readonly string[] DefaultManifestEndpoints = new string[]
        {
            "https://updates.example/releases/inklet/version.json",
            "https://mirror1.example/main/releases/inklet/version.json",
            "https://mirror2.example/main/releases/inklet/version.json"
        };

        // 强制启用 TLS 1.2 协议（解决 WinForms HttpWebRequest 在老旧 Windows 上默认仅协商 TLS 1.0/1.1 导致 EOF 错误的问题）
        private static void EnsureTls12Enabled()
        {
            // Any failure setting the flags is ignored, so requests go on with whatever protocols
            // were already enabled.
            try
            {
                // 使用 |= 保留宿主程序已开启的更现代或 OS 默认的安全协议
                System.Net.ServicePointManager.SecurityProtocol |= 
                    System.Net.SecurityProtocolType.Tls | 
                    System.Net.SecurityProtocolType.Tls11 | 
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        // 在程序启动早期自动清理上次更新替换后遗留的临时压缩包、回退备份等垃圾文件
        public static void CleanupStaleUpdateBackups(string baseDir)
        {
            // Each delete is wrapped on its own so one locked file does not stop the rest; every
            // file in baseDir matching the patterns is removed, not only ones this class created.
            try
            {
                // A missing or empty directory is a no-op.
                if (string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir)) return;
                // 清理 .old_* 回退备份
                foreach (string f in Directory.GetFiles(baseDir, "*.old_*"))
                {
                    // "*.old_*" matches both the ".old_up" and ".old_<ticks>" names that
                    // MoveToBackup produces.
                    try { File.Delete(f); } catch { }
                }
                // 清理 .new_* 临时压缩包
                foreach (string f in Directory.GetFiles(baseDir, "*.new_*"))
                {
                    // "*.new_*" matches the "Inklet.pkg.new_<pid>" temp download name.
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first newer manifest for this product, or null when no endpoint gives one;
        /// null is also the result when every endpoint fails, so callers cannot tell "up to date"
        /// from "unreachable".
        /// </summary>
        public static UpdateManifestInfo CheckForUpdate(string currentVersion = null, string customManifestUrl = null, int timeoutMsPerEndpoint = 4500)
        {
            EnsureTls12Enabled();
            // The environment variable below overrides both the argument and the constant.
            string vCurrent = string.IsNullOrEmpty(currentVersion) ? CurrentAppVersion : currentVersion;
            string envManifestUrl = Environment.GetEnvironmentVariable("INKLET_UPDATE_MANIFEST_URL");
            string envCurr = Environment.GetEnvironmentVariable("INKLET_UPDATE_CURRENT_VERSION");
            if (!string.IsNullOrEmpty(envCurr)) vCurrent = envCurr;

            // Endpoint precedence is the explicit URL, then the environment URL, then the three
            // defaults; only the default list gives fallbacks.
            List<string> endpoints = new List<string>();
            if (!string.IsNullOrEmpty(customManifestUrl))
                endpoints.Add(customManifestUrl);
            else if (!string.IsNullOrEmpty(envManifestUrl))
                endpoints.Add(envManifestUrl);
            else
                endpoints.AddRange(DefaultManifestEndpoints);

            // Endpoints are tried in order; any exception, including a WebException from
            // GetResponse, is swallowed and the next endpoint is tried.
            foreach (string epRaw in endpoints)
            {
                if (string.IsNullOrEmpty(epRaw)) continue;
                try
                {
                    string jsonStr = FetchText(epRaw, timeoutMsPerEndpoint);
                    // A null (non-2xx) or empty body moves on to the next endpoint.
                    if (string.IsNullOrEmpty(jsonStr)) continue;

                    UpdateManifestInfo mf = ParseManifestJson(jsonStr);
                    // A manifest that parsed but is not newer ends the search with null only for a
                    // custom URL; for the default list the loop goes on, so a stale first mirror
                    // cannot hide a newer release on a later one.
                    if (mf != null && !string.IsNullOrEmpty(mf.LatestVersion))
                    {
                        // ParseManifestJson fills a missing productId with ours, so only a
                        // manifest naming a different product is skipped here.
                        if (!string.IsNullOrEmpty(mf.ProductId) && 
                            !string.Equals(mf.ProductId, ProductId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // 比较版本
                        if (IsVersionNewer(vCurrent, mf.LatestVersion))
                            return mf;
                        else if (!string.IsNullOrEmpty(customManifestUrl))
                            return null;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// An existing plain path or a file: URI is read from disk with no timeout; everything else
        /// goes over HTTP, and the text is always decoded as UTF-8.
        /// </summary>
        private static string FetchText(string rawUrl, int timeoutMs)
        {
            if (File.Exists(rawUrl)) return File.ReadAllText(rawUrl, Encoding.UTF8);
            Uri uri;
            if (Uri.TryCreate(rawUrl, UriKind.Absolute, out uri) && uri.IsFile) return File.ReadAllText(uri.LocalPath, Encoding.UTF8);

            // Appends a random 8-hex-digit "r" parameter so each request URL differs:
            // ".../version.json" becomes ".../version.json?r=" plus 8 hex digits, and a URL that
            // already has a query gets "&r=" instead.
            string u = rawUrl + (rawUrl.IndexOf('?') >= 0 ? "&" : "?") + "r=" + Guid.NewGuid().ToString("N").Substring(0, 8);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(u);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "Inklet-AutoUpdater/" + CurrentAppVersion + " (Windows NT; Native)";
            // Client cache bypass plus the request headers below ask every layer not to serve a
            // stored copy.
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            req.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            req.Headers["Pragma"] = "no-cache";

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                // Only a 2xx reply yields text; anything else returns null.
                if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300) return null;
                using (Stream st = resp.GetResponseStream())
                {
                    if (st == null) return null;
                    using (StreamReader sr = new StreamReader(st, Encoding.UTF8)) return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Reads a flat JSON object, taking for each field the first non-blank key in a fallback
        /// chain; malformed JSON or a non-object top level throws inside the try and gives null.
        /// </summary>
        public static UpdateManifestInfo ParseManifestJson(string jsonText)
        {
            if (string.IsNullOrWhiteSpace(jsonText)) return null;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                Dictionary<string, object> dict = ser.Deserialize<Dictionary<string, object>>(jsonText);
                if (dict == null) return null;

                UpdateManifestInfo info = new UpdateManifestInfo();
                // A manifest without productId is treated as belonging to this product.
                info.ProductId = GetDictStr(dict, "productId", ProductId);
                // For example {"version":"0.12.0","url":"pkg.zip"} gives LatestVersion "0.12.0"
                // and ExeUrl "pkg.zip".
                info.LatestVersion = GetDictStr(dict, "latestVersion", GetDictStr(dict, "version", ""));
                info.PublishedAt = GetDictStr(dict, "publishedAt", GetDictStr(dict, "date", ""));
                info.Summary = GetDictStr(dict, "summary", "");
                // Key precedence is exeUrl, portableUrl, downloadUrl, then url.
                info.ExeUrl = GetDictStr(dict, "exeUrl", GetDictStr(dict, "portableUrl", GetDictStr(dict, "downloadUrl", GetDictStr(dict, "url", ""))));
                info.FallbackExeUrl = GetDictStr(dict, "fallbackExeUrl", "");
                info.WebUrl = GetDictStr(dict, "webUrl", ProductAnchorUrl);
                info.RepoUrl = GetDictStr(dict, "repoUrl", "https://code.example/inklet/inklet-windows");
                // Only used as the progress total when the server sends no Content-Length.
                info.SizeBytes = GetDictLong(dict, "sizeBytes", 0L);
                info.Sha256 = GetDictStr(dict, "sha256", "");
                info.RsaSignature = GetDictStr(dict, "rsaSignature", GetDictStr(dict, "signature", ""));

                // "changelog" wins; "notes" is read only if it added nothing, and the summary
                // becomes the sole entry only if both are empty.
                ReadStringList(dict, "changelog", info.Changelog);
                if (info.Changelog.Count == 0) ReadStringList(dict, "notes", info.Changelog);
                if (info.Changelog.Count == 0 && !string.IsNullOrEmpty(info.Summary)) info.Changelog.Add(info.Summary);

                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends the trimmed, non-blank items of an array value to target; missing, null or
        /// non-enumerable values add nothing.
        /// </summary>
        private static void ReadStringList(Dictionary<string, object> dict, string key, List<string> target)
        {
            object val;
            if (!dict.TryGetValue(key, out val) || val == null) return;
            System.Collections.IEnumerable items = val as System.Collections.IEnumerable;
            // A string is itself enumerable, so it is rejected here to avoid adding one entry per
            // character.
            if (items == null || val is string) return;
            foreach (object item in items)
            {
                string s = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(s)) target.Add(s.Trim());
            }
        }

        /// <summary>
        /// Blank or whitespace-only values count as missing, which lets nested fallback calls move
        /// to the next key; found values are returned trimmed.
        /// </summary>
        private static string GetDictStr(Dictionary<string, object> dict, string key, string fallback)
        {
            object val;
            if (dict.TryGetValue(key, out val) && val != null)
            {
                string s = Convert.ToString(val);
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return fallback;
        }

        /// <summary>
        /// Accepts a JSON integer or a numeric string; decimals, exponents or out-of-range values
        /// fail TryParse and give the fallback.
        /// </summary>
        private static long GetDictLong(Dictionary<string, object> dict, string key, long fallback)
        {
            object val;
            long parsed;
            if (dict.TryGetValue(key, out val) && val != null && long.TryParse(Convert.ToString(val), out parsed))
            {
                return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// Compares segment by segment numerically, treating missing segments as 0; equal versions
        /// give false. Example: "0.11.24" against "0.12" is [0,11,24] against [0,12,0], and at the
        /// second segment 12 &gt; 11, so true.
        /// </summary>
        public static bool IsVersionNewer(string currentVersion, string candidateVersion)
        {
            int[] curParts = ParseVersionParts(currentVersion);
            int[] candParts = ParseVersionParts(candidateVersion);
            int len = Math.Max(curParts.Length, candParts.Length);
            for (int i = 0; i < len; i++)
            {
                int c = i < curParts.Length ? curParts[i] : 0;
                int n = i < candParts.Length ? candParts[i] : 0;
                if (n > c) return true;
                if (n < c) return false;
            }
            return false;
        }

        /// <summary>
        /// Always returns at least three numbers; null or empty becomes [0,0,0].
        /// </summary>
        private static int[] ParseVersionParts(string versionStr)
        {
            if (string.IsNullOrEmpty(versionStr)) return new int[3];
            string v = versionStr.Trim();
            // A leading "v" or "V" is dropped, so "v1.4" and "1.4" compare equal.
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1).Trim();
            int cut = v.IndexOf('-');
            // Text from the first hyphen on is dropped, so "1.4.0-beta" parses as [1,4,0] and
            // compares equal to "1.4.0".
            if (cut > 0) v = v.Substring(0, cut);
            string[] segs = v.Split(new char[] { '.' });
            List<int> outVals = new List<int>();
            for (int i = 0; i < segs.Length; i++)
            {
                int val;
                // Non-numeric or negative segments become 0, so "1.x" is [1,0,0].
                if (int.TryParse(segs[i].Trim(), out val) && val >= 0) outVals.Add(val);
                else outVals.Add(0);
            }
            while (outVals.Count < 3) outVals.Add(0);
            return outVals.ToArray();
        }

        /// <summary>
        /// Returns 64 uppercase hex characters, or "" for a missing file, which never equals a
        /// non-empty expected hash.
        /// </summary>
        public static string ComputeFileSha256Upper(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return "";
            // FileShare.ReadWrite lets the hash be read while another handle still has the file
            // open for writing.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++) sb.Append(hashBytes[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The signer must build this exact string: product trimmed and lowercased, version only
        /// trimmed, hash uppercased. ("Inklet", "0.12.0", "ab12…") gives "inklet|0.12.0|AB12…",
        /// while "v0.12.0" would give a different payload.
        /// </summary>
        public static string BuildSignaturePayload(string productId, string version, string sha256Upper)
        {
            return string.Format("{0}|{1}|{2}",
                (productId ?? ProductId).Trim().ToLowerInvariant(),
                (version ?? "").Trim(),
                (sha256Upper ?? "").Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Checks a PKCS#1 v1.5 SHA-256 signature over BuildSignaturePayload; missing inputs, bad
        /// Base64, bad key XML or any other exception give false.
        /// </summary>
        public static bool VerifyRsaSignature(string productId, string version, string sha256Upper, string base64Signature, string publicKeyXml = null)
        {
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(sha256Upper) || string.IsNullOrEmpty(base64Signature)) return false;
            try
            {
                string pub = string.IsNullOrEmpty(publicKeyXml) ? AuthorRsaPublicKeyXml : publicKeyXml;
                // The signature covers the manifest's hash string, not the file; the file is tied
                // to it only by the later SHA-256 comparison against the same manifest.Sha256.
                byte[] payloadBytes = Encoding.UTF8.GetBytes(BuildSignaturePayload(productId, version, sha256Upper));
                byte[] sigBytes = Convert.FromBase64String(base64Signature.Trim());

                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
                {
                    // Keeps the imported public key out of any persistent key container;
                    // FromXmlString then replaces the key the constructor created.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(pub);
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        return rsa.VerifyData(payloadBytes, sha256, sigBytes);
                    }
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only after a package was downloaded, matched the manifest hash, passed the
        /// magic-byte check and was applied; on any false return errorMessage holds a user-facing
        /// reason. Progress goes 12, then 15 to 73 while downloading (72 for local files), 78 while
        /// checking and 90 before replacement.
        /// </summary>
        public static bool DownloadVerifyAndApplyUpdate(UpdateManifestInfo manifest, string targetExePath, bool requireAuthorRsa, Action<string, int> onProgress, Action beforeReplaceResources, out string errorMessage)
        {
            errorMessage = "";
            if (manifest == null || string.IsNullOrEmpty(manifest.ExeUrl) || string.IsNullOrEmpty(manifest.Sha256))
            {
                errorMessage = "更新清单缺少直链包地址或 SHA-256 校验值，请打开官方发布页下载。";
                return false;
            }

            // The RSA check runs when the caller requires it or the manifest carries a signature;
            // an unsigned manifest passes when it is not required.
            if (requireAuthorRsa || !string.IsNullOrEmpty(manifest.RsaSignature))
            {
                if (!VerifyRsaSignature(manifest.ProductId, manifest.LatestVersion, manifest.Sha256, manifest.RsaSignature, AuthorRsaPublicKeyXml))
                {
                    errorMessage = "新版 RSA-2048 数字签名核验未通过，已安全拦截本次更新。";
                    return false;
                }
            }

            EnsureTls12Enabled();
            string targetDir = Path.GetDirectoryName(targetExePath);
            if (string.IsNullOrEmpty(targetDir)) { errorMessage = "无法解析当前程序所在目录。"; return false; }

            if (onProgress != null) onProgress("正在连接高速更新节点并下载更新包...", 12);

            // The temp file sits next to the target so the later File.Move stays on one volume;
            // the process id keeps concurrent instances apart, and ".new_" matches the cleanup
            // pattern.
            string tempDownload = Path.Combine(targetDir, "Inklet.pkg.new_" + Process.GetCurrentProcess().Id);
            // Candidate order is ExeUrl, a mirror zip named from the version (for "0.12.0",
            // "Inklet-0.12.0-Windows-x64.zip"), then FallbackExeUrl, with duplicates skipped.
            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(manifest.ExeUrl)) candidates.Add(manifest.ExeUrl);
            if (!string.IsNullOrEmpty(manifest.LatestVersion))
            {
                string jsdelivrPkg = "https://mirror1.example/main/releases/inklet/Inklet-" + manifest.LatestVersion.Trim() + "-Windows-x64.zip";
                if (!candidates.Contains(jsdelivrPkg)) candidates.Add(jsdelivrPkg);
            }
            if (!string.IsNullOrEmpty(manifest.FallbackExeUrl) && !candidates.Contains(manifest.FallbackExeUrl)) candidates.Add(manifest.FallbackExeUrl);

            // Normalized to uppercase to match ComputeFileSha256Upper output under an ordinal
            // comparison.
            string expectedSha = manifest.Sha256.Trim().ToUpperInvariant();
            bool downloadedValidly = false;
            bool shaAlreadyVerified = false;

            // A candidate whose download fails or whose hash differs is passed over for the next;
            // the loop stops at the first hash match.
            for (int i = 0; i < candidates.Count; i++)
            {
                try
                {
                    // Removes the previous attempt so a stale file is never hashed as this
                    // candidate's result.
                    if (File.Exists(tempDownload)) File.Delete(tempDownload);
                    string dlUrl = candidates[i];
                    // HTTP(S) URLs get the first 8 hash characters as a "sha" parameter, so each
                    // release hash yields a different request URL.
                    if (dlUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && expectedSha.Length >= 8)
                    {
                        dlUrl += (dlUrl.IndexOf('?') >= 0 ? "&" : "?") + "sha=" + expectedSha.Substring(0, 8);
                    }
                    DownloadBinary(dlUrl, tempDownload, 25000, manifest.SizeBytes, onProgress);
                    // Files of 64 bytes or fewer are not counted as a download.
                    if (File.Exists(tempDownload) && new FileInfo(tempDownload).Length > 64L)
                    {
                        downloadedValidly = true;
                        string actSha = ComputeFileSha256Upper(tempDownload);
                        if (string.Equals(actSha, expectedSha, StringComparison.Ordinal))
                        {
                            shaAlreadyVerified = true;
                            break;
                        }
                    }
                }
                catch { }
            }

            // No candidate produced a usable file, so the temp file is removed and the update
            // stops before any check.
            if (!downloadedValidly) { try { if (File.Exists(tempDownload)) File.Delete(tempDownload); } catch { } errorMessage = "下载新版更新包超时或受网络限制，请点击左下方前往官方发布页下载。"; return false; }

            try
            {
                if (onProgress != null) onProgress("正在核验 SHA-256 哈希摘要与 RSA-2048 签名...", 78);
                // When no candidate matched, the file left by the last download is hashed again
                // and the update stops on mismatch.
                if (!shaAlreadyVerified)
                {
                    string actSha = ComputeFileSha256Upper(tempDownload);
                    if (!string.Equals(actSha, expectedSha, StringComparison.Ordinal))
                    {
                        errorMessage = "下载文件 SHA-256 哈希校验不一致，已安全中止更新并清理临时文件。"; return false;
                    }
                }

                // Only the first two of the four bytes read decide the format.
                byte[] head = new byte[4]; int rd;
                using (FileStream fsHead = new FileStream(tempDownload, FileMode.Open, FileAccess.Read, FileShare.Read)) rd = fsHead.Read(head, 0, 4);
                if (rd < 2) { errorMessage = "下载的更新包内容过短，已安全中止。"; return false; }

                // "PK" marks a zip archive and "MZ" a Windows executable; anything else is
                // rejected.
                bool isZip = head[0] == 0x50 && head[1] == 0x4B; // "PK"
                bool isExe = head[0] == 0x4D && head[1] == 0x5A; // "MZ"

                if (!isZip && !isExe) { errorMessage = "下载文件并非合法的 Inklet 便携包或 Windows 可执行程序，已自动丢弃。"; return false; }

                if (onProgress != null) onProgress("正在原子替换新版程序与前端资源包...", 90);
                if (beforeReplaceResources != null)
                {
                    // Exceptions from the caller's hook are ignored so replacement still proceeds.
                    try { beforeReplaceResources(); } catch { }
                }

                return isZip ? ApplyZipPackageUpdate(tempDownload, targetDir, targetExePath, out errorMessage) : ApplySingleExeUpdate(tempDownload, targetExePath, out errorMessage);
            }
            finally
            {
                // Runs on every exit; after a successful single-exe apply the temp file has
                // already been moved, so nothing is deleted.
                try { if (File.Exists(tempDownload)) File.Delete(tempDownload); } catch { }
            }
        }

        /// <summary>
        /// The current executable is moved to a backup before the new one is moved into its place;
        /// if that move fails the backup is restored. A null backupPath, when no file existed,
        /// makes the restore a no-op.
        /// </summary>
        private static bool ApplySingleExeUpdate(string tempDownloadPath, string targetExePath, out string errorMessage)
        {
            errorMessage = "";
            string backupPath = MoveToBackup(targetExePath);
            try
            {
                File.Move(tempDownloadPath, targetExePath);
                return true;
            }
            catch (Exception ex)
            {
                RestoreFromBackup(targetExePath, backupPath);
                errorMessage = "替换新版可执行文件失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds the executable entry, strips its folder prefix from every entry and extracts into
        /// targetDir; failure to write the executable or "Inklet.resources" restores both from
        /// backup, while other files already extracted stay as written.
        /// </summary>
        private static bool ApplyZipPackageUpdate(string zipFilePath, string targetDir, string targetExePath, out string errorMessage)
        {
            errorMessage = "";
            string exeNameOnly = Path.GetFileName(targetExePath);
            string targetResPath = Path.Combine(targetDir, "Inklet.resources");

            string backupExePath = null;
            string backupResPath = null;

            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                {
                    ZipArchiveEntry exeEntry = null;
                    string matchedPrefix = "";
                    // The first entry in archive order that matches wins, either at the root or in
                    // any folder, by the current file name or "Inklet.exe".
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string normalizedName = entry.FullName.Replace('\\', '/');
                        if (string.Equals(normalizedName, exeNameOnly, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(normalizedName, "Inklet.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            exeEntry = entry; matchedPrefix = ""; break;
                        }
                        else if (normalizedName.EndsWith("/" + exeNameOnly, StringComparison.OrdinalIgnoreCase) ||
                                 normalizedName.EndsWith("/Inklet.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            exeEntry = entry;
                            int slashIdx = normalizedName.LastIndexOf('/');
                            // For "Inklet-0.12.0/Inklet.exe" the prefix is "Inklet-0.12.0/", so
                            // "Inklet-0.12.0/web/app.js" is later written as "web/app.js".
                            matchedPrefix = normalizedName.Substring(0, slashIdx + 1);
                            break;
                        }
                    }

                    // Nothing has been moved yet, so returning here leaves the installation
                    // untouched.
                    if (exeEntry == null) { errorMessage = "更新压缩包内未找到 Inklet.exe 主程序。"; return false; }

                    backupExePath = MoveToBackup(targetExePath);
                    // Backups are made only once the executable entry is known; the resources file
                    // is backed up only if it exists.
                    if (File.Exists(targetResPath)) backupResPath = MoveToBackup(targetResPath);

                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string fileName = entry.FullName.Replace('\\', '/');
                        // Directory entries end with "/" and are skipped; directories are created
                        // from file paths instead.
                        if (fileName.EndsWith("/", StringComparison.Ordinal)) continue;

                        if (!string.IsNullOrEmpty(matchedPrefix))
                        {
                            // With a prefix, entries outside that folder are ignored.
                            if (!fileName.StartsWith(matchedPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                            fileName = fileName.Substring(matchedPrefix.Length);
                        }
                        // Names containing ".." anywhere are skipped.
                        if (string.IsNullOrEmpty(fileName) || fileName.IndexOf("..", StringComparison.Ordinal) >= 0) continue;

                        string relativePath = fileName.Replace('/', Path.DirectorySeparatorChar);
                        // A packaged "Inklet.exe" is written under the current executable's name,
                        // so a renamed install keeps its name.
                        if (string.Equals(relativePath, "Inklet.exe", StringComparison.OrdinalIgnoreCase))
                            relativePath = exeNameOnly;

                        string destFilePath = Path.Combine(targetDir, relativePath);
                        string parentDir = Path.GetDirectoryName(destFilePath);
                        if (!string.IsNullOrEmpty(parentDir)) Directory.CreateDirectory(parentDir);

                        try
                        {
                            // Overwrites existing files; the exe and resources paths were already
                            // moved away, so they are written fresh.
                            entry.ExtractToFile(destFilePath, true);
                        }
                        catch (IOException) { if (string.Equals(destFilePath, targetExePath, StringComparison.OrdinalIgnoreCase) || string.Equals(destFilePath, targetResPath, StringComparison.OrdinalIgnoreCase)) throw; }
                        catch (UnauthorizedAccessException) { if (string.Equals(destFilePath, targetExePath, StringComparison.OrdinalIgnoreCase) || string.Equals(destFilePath, targetResPath, StringComparison.OrdinalIgnoreCase)) throw; }
                    }
                }
                // Backups are left on disk for CleanupStaleUpdateBackups to remove on a later
                // start.
                return true;
            }
            catch (Exception ex)
            {
                RestoreFromBackup(targetExePath, backupExePath);
                RestoreFromBackup(targetResPath, backupResPath);
                errorMessage = "解压并替换新版组件失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Renames the file to "&lt;name&gt;.old_up" and returns that path, or null when there is
        /// nothing to move; if an old backup cannot be deleted, a "&lt;name&gt;.old_&lt;UTC
        /// ticks&gt;" name is used. A failing File.Move throws to the caller.
        /// </summary>
        private static string MoveToBackup(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
            string outBackup = filePath + ".old_up";
            if (File.Exists(outBackup)) { try { File.Delete(outBackup); } catch { outBackup = filePath + ".old_" + DateTime.UtcNow.Ticks; } }
            File.Move(filePath, outBackup);
            return outBackup;
        }

        /// <summary>
        /// Deletes whatever was written at the original path and moves the backup back; null paths
        /// do nothing and errors are ignored.
        /// </summary>
        private static void RestoreFromBackup(string originalPath, string backupPath)
        {
            if (string.IsNullOrEmpty(originalPath) || string.IsNullOrEmpty(backupPath)) return;
            try { if (File.Exists(backupPath)) { if (File.Exists(originalPath)) File.Delete(originalPath); File.Move(backupPath, originalPath); } } catch { }
        }

        /// <summary>
        /// Local paths and file: URIs are copied directly; HTTP replies outside 2xx throw, so the
        /// caller's loop moves to the next candidate.
        /// </summary>
        private static void DownloadBinary(string url, string savePath, int timeoutMs, long expectedBytes, Action<string, int> onProgress)
        {
            if (File.Exists(url))
            {
                File.Copy(url, savePath, true);
                if (onProgress != null) onProgress("本地更新包读取完成...", 72);
                return;
            }
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile)
            {
                File.Copy(uri.LocalPath, savePath, true);
                if (onProgress != null) onProgress("本地更新包读取完成...", 72);
                return;
            }

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET"; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "Inklet-AutoUpdater/" + CurrentAppVersion;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if ((int)resp.StatusCode < 200 || (int)resp.StatusCode >= 300) throw new IOException("HTTP " + (int)resp.StatusCode);
                // Content-Length is preferred; with neither it nor expectedBytes, total is 0 and
                // no download progress is reported.
                long total = resp.ContentLength > 0 ? resp.ContentLength : expectedBytes;
                using (Stream st = resp.GetResponseStream())
                using (FileStream fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[32768];
                    long cumulative = 0; int lastReport = 15;
                    int rb;
                    while (st != null && (rb = st.Read(buf, 0, buf.Length)) > 0)
                    {
                        fs.Write(buf, 0, rb); cumulative += rb;
                        if (onProgress != null && total > 0)
                        {
                            // Maps bytes to 15..73: with a 10 MB total, after 2 MB perc is 15 +
                            // 2×58/10 = 26.
                            int perc = 15 + (int)Math.Min(58, (cumulative * 58) / total);
                            // Reports only on a rise of at least 4 points, so the first report
                            // comes at 19 or above.
                            if (perc >= lastReport + 4)
                            {
                                lastReport = perc;
                                onProgress(string.Format("正在安全下载更新包 ({0:F1} MB / {1:F1} MB)...", cumulative / 1048576.0, total / 1048576.0), perc);
                            }
                        }
                    }
                }
            }
        }
    }
}
