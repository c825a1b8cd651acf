/*
 * Handles the page's sync commands: it keeps a local sync-state file, forwards a narrow set of API
 * requests through ApiClient, and moves vaulted original files to and from the service as base64
 * JSON with SHA-256 checks. Routes must match the Get or Post pattern before any request is sent.
 * Uploads accept only files inside the vault folder, and downloads are written into the same
 * per-VIN layout that Bridge.CopyToVault uses, marked read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TunerCRMApp
{
    /// <summary>
    /// Carries the synced database and original-file transfer across the UI bridge.
    /// API routes are matched against an allow-list before they reach HTTP.
    /// </summary>
    internal sealed class CloudBridge
    {
        /// <summary>
        /// 32 MiB cap, checked against the file's on-disk length before it is read into memory for
        /// upload.
        /// </summary>
        private const int MaxFileBytes = 32 * 1024 * 1024;
        private static readonly string StateFile = Path.Combine(Storage.DataDir, "sync.json");
        private static readonly string VaultDir = Path.Combine(Storage.DataDir, "vault");
        /// <summary>
        /// Anchored, so the whole path must match: since is zero to 16 uppercase hex digits and
        /// limit one to four digits, and any extra query part is refused.
        /// </summary>
        private static readonly Regex Get = new Regex(@"^sync/pull\?since=[0-9A-F]{0,16}&limit=[0-9]{1,4}$");
        /// <summary>
        /// POST routes: push, bootstrap, or issue-invoice for a job id of 1–32 letters, digits, '_'
        /// or '-'.
        /// </summary>
        private static readonly Regex Post = new Regex(@"^(sync/push|sync/bootstrap|jobs/[A-Za-z0-9_-]{1,32}/issue-invoice)$");
        private static readonly TimeSpan FileTimeout = TimeSpan.FromMinutes(5);
        private readonly ApiClient _api;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public CloudBridge(ApiClient api) { _api = api; }

        public async Task<object> HandleAsync(string cmd, IDictionary<string, object> args)
        {
            switch (cmd)
            {
                case "syncStateLoad": return File.Exists(StateFile) ? File.ReadAllText(StateFile, Encoding.UTF8) : null;
                case "syncStateSave": SaveState(Text(args, "json")); return true;
                case "syncApi":
                    string method = Text(args, "method"), path = Text(args, "path");
                    // The method check is case-sensitive, so only exact GET or POST pass, and a
                    // GET aimed at a POST route is rejected.
                    bool read = method == "GET" && Get.IsMatch(path);
                    if (!read && !(method == "POST" && Post.IsMatch(path))) throw new InvalidOperationException("Route not allowed: " + path);
                    // Only POST sends the page's json body; reads send none.
                    string response = await _api.SendRawAsync(read ? HttpMethod.Get : HttpMethod.Post, path, read ? null : Text(args, "json"), TimeSpan.FromMinutes(2));
                    return new Dictionary<string, object> { { "text", response } };
                case "syncFileUpload": return await UploadAsync(Text(args, "path"), Text(args, "name"));
                case "syncFileDownload": return await DownloadAsync(Text(args, "blobId"), Text(args, "sha256"), Text(args, "name"), Text(args, "vin"));
                default: throw new InvalidOperationException("Unknown command: " + cmd);
            }
        }

        private static void SaveState(string json)
        {
            Directory.CreateDirectory(Storage.DataDir);
            string temp = StateFile + ".tmp";
            File.WriteAllText(temp, json, new UTF8Encoding(false));
            // The state is written to a temp file first and then swapped in, so an interrupted
            // write leaves the previous state file whole.
            if (File.Exists(StateFile)) File.Replace(temp, StateFile, null);
            else File.Move(temp, StateFile);
        }

        private async Task<object> UploadAsync(string path, string name)
        {
            string full = Path.GetFullPath(path);
            // GetFullPath resolves .. segments before the check, and the trailing separator stops
            // a sibling folder such as vault2 from matching.
            if (!full.StartsWith(VaultDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                throw new ApiException(404, "not_found", null);
            if (new FileInfo(full).Length > MaxFileBytes) throw new ApiException(413, "file_too_large", null);

            byte[] bytes = await Task.Run(() => File.ReadAllBytes(full));
            string request = _json.Serialize(new
            {
                name = string.IsNullOrEmpty(name) ? Path.GetFileName(full) : name,
                sha256 = Sha256(bytes),
                sizeBytes = bytes.LongLength,
                contentBase64 = Convert.ToBase64String(bytes)
            });
            return _json.DeserializeObject(await _api.SendRawAsync(HttpMethod.Post, "files", request, FileTimeout));
        }

        private async Task<object> DownloadAsync(string blobId, string sha256, string name, string vin)
        {
            Guid id;
            // A non-GUID id fails before any request is made; the D format sends it in canonical
            // hyphenated form.
            if (!Guid.TryParse(blobId, out id)) throw new ApiException(404, "not_found", null);
            var stored = (IDictionary<string, object>)_json.DeserializeObject(await _api.SendRawAsync(HttpMethod.Get, "files/" + id.ToString("D"), null, FileTimeout));
            byte[] bytes = Convert.FromBase64String((string)stored["contentBase64"]);
            string actual = Sha256(bytes);
            // The bytes must match the server's recorded hash and, when the page supplied one,
            // that hash too, which is lowercased before comparing.
            if (actual != (string)stored["sha256"] || (!string.IsNullOrEmpty(sha256) && actual != sha256.ToLowerInvariant()))
                throw new ApiException(400, "file_hash_mismatch", null);

            string safeName = Clean(Path.GetFileName(name ?? ""));
            // A name whose extension is not in Bridge's openable list is saved as the first 12 hex
            // characters of the hash plus .bin.
            if (!Bridge.OpenableExtensions.Contains(Path.GetExtension(safeName).ToLowerInvariant()))
                safeName = actual.Substring(0, 12) + ".bin";
            string bucket = Path.Combine(VaultDir, Clean(string.IsNullOrWhiteSpace(vin) ? "NO-VIN" : vin.Trim().ToUpperInvariant()));
            Directory.CreateDirectory(bucket);
            string target = Path.Combine(bucket, safeName);
            // An existing file with identical bytes is reused and its path returned; otherwise the
            // suffix grows from (2), as in CopyToVault.
            for (int copy = 2; File.Exists(target); copy++)
            {
                if (Sha256(File.ReadAllBytes(target)) == actual)
                    return new Dictionary<string, object> { { "path", target } };
                target = Path.Combine(bucket, Path.GetFileNameWithoutExtension(safeName) + " (" + copy + ")" + Path.GetExtension(safeName));
            }
            File.WriteAllBytes(target, bytes);
            File.SetAttributes(target, File.GetAttributes(target) | FileAttributes.ReadOnly);
            return new Dictionary<string, object> { { "path", target } };
        }

        private static string Clean(string s)
        {
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            s = s.Trim().TrimEnd('.');
            return s.Length == 0 ? "file" : s;
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        private static string Text(IDictionary<string, object> args, string key)
        {
            object value;
            // Missing or null keys become an empty string rather than null, so the route regexes
            // always receive a string.
            return args.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }
    }
}
