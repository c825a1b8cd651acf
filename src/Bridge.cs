/*
 * Receives JSON messages posted by the web page, routes each by its cmd field to account handling,
 * PDF export or a fixed switch of file, dialog and shell verbs, and posts a JSON reply carrying
 * the request id back to the page. Verbs that open modal dialogs are deferred with BeginInvoke
 * onto the form's message loop before they run. Every reply goes through Reply, which drops it
 * while the web control's core is not yet created. Tune files are copied into a per-VIN vault
 * folder, deduplicated and verified by SHA-256, and marked read-only. Account commands depend on
 * the service that StartAccount creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TunerCRMApp
{
    /// <summary>JS → C# message bridge.
    /// Every command is an allow-listed verb; there is NO generic file-write/exec channel.</summary>
    internal sealed class Bridge
    {
        /// <summary>
        /// The owner window for every dialog, the target of the BeginInvoke hops that defer dialog
        /// work, and the title-bar theme setter.
        /// </summary>
        private readonly MainForm _form;
        private readonly WebView2 _web;
        /// <summary>The client account service, created in <see cref="StartAccount"/>.</summary>
        private AccountService _account;
        /// <summary>
        /// Shared by message parsing and reply serialization; the raised length and recursion
        /// limits let whole-database JSON strings (save, exportBackup) and deeply nested payloads
        /// through instead of failing at the serializer's lower defaults.
        /// </summary>
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 256
        };

        public Bridge(MainForm form, WebView2 web) { _form = form; _web = web; }

        // ============================================================
        // Message router
        // ============================================================
        public void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Dictionary<string, object> msg;
            var raw = e.WebMessageAsJson;
            // A message that does not parse as a JSON object is logged and dropped with no reply,
            // so the page's pending request for that id is never answered.
            try { msg = _json.Deserialize<Dictionary<string, object>>(raw); }
            catch (Exception ex) { Storage.LogError(ex); return; }

            // A missing or non-string cmd becomes null, which falls through to Execute and fails
            // in Handle's default case with an error reply.
            string cmd = msg.TryGetValue("cmd", out var c) ? c as string : null;
            if (AccountService.Handles(cmd))
            {
                // Client-account traffic bypasses Execute and its allow-list on purpose: it never
                // reaches the file verbs or the dialog gate.
                HandleAccount(cmd, msg);
                return;
            }
            // savePdf opens a modal dialog too, so it also runs on the next message-pump pass.
            if (cmd == "savePdf")
            {
                _form.BeginInvoke(new Action(() => SavePdf(msg)));
                return;
            }
            if (cmd != null && DialogCommands.Contains(cmd))
            {
                // Every dialog command must run on the next message-pump pass:
                // `ShowDialog` inside ExecuteScriptAsync's synchronous IPC back-pump makes
                // WebView2 crash the whole process.
                _form.BeginInvoke(new Action(() => Execute(msg)));
                return;
            }
            // Everything else, including unknown verbs, runs synchronously inside this event
            // handler.
            Execute(msg);
        }

        /// <summary>Creates the account service, forwards its session-ended event to the page and
        /// starts the liveness poll.</summary>
        public void StartAccount()
        {
            _account = new AccountService();
            // BeginInvoke marshals the post onto the form's thread whichever thread raises the
            // event; the page receives an unsolicited message keyed by evt instead of id.
            _account.SessionEnded += reason =>
            {
                _form.BeginInvoke(new Action(() =>
                    Reply(new Dictionary<string, object> { { "evt", "sessionEnded" },
                                                           { "reason", reason } })));
            };
            // Polling starts only after the handler is attached, so a session end detected by the
            // first check is not missed.
            _account.StartHeartbeat();
        }

        /// <summary>Account calls are awaited, so they — unlike the file verbs — do NOT run
        /// synchronously inside the message pump. Account errors come back with their
        /// `{ code, details }` pair so the screen can map them to a specific message
        /// without string-matching.</summary>
        private async void HandleAccount(string cmd, Dictionary<string, object> msg)
        {
            // The id is echoed unchanged in every reply so the page can match it to its pending
            // call; it may be null.
            object id; msg.TryGetValue("id", out id);
            try
            {
                var args = (msg.TryGetValue("args", out var a) ? a as Dictionary<string, object> : null)
                           ?? new Dictionary<string, object>();
                // As an async void method this returns to OnWebMessage at the first await; every
                // exception is caught here because one escaping an async void method is rethrown
                // on the UI context instead of reaching a caller.
                object result = await _account.HandleAsync(cmd, args);
                Reply(new Dictionary<string, object>
                      { { "id", id }, { "ok", true }, { "result", result } });
            }
            catch (AccountException ex)
            {
                Reply(new Dictionary<string, object>
                      { { "id", id }, { "ok", false },
                        { "error", ex.Message }, { "code", ex.Code }, { "details", ex.Details } });
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged and the page gets only a fixed localized message,
                // without code or details, so internal exception text is not shown.
                Storage.LogError(ex);
                Reply(new Dictionary<string, object>
                      { { "id", id }, { "ok", false },
                        { "error", "حدث خطأ غير متوقع. حاول مرة أخرى." } });
            }
        }

        /// <summary>
        /// Runs one allow-listed verb through Handle and turns its return value or exception into
        /// the reply; unlike HandleAccount, the raw exception message is passed to the page.
        /// </summary>
        private void Execute(Dictionary<string, object> msg)
        {
            object id; msg.TryGetValue("id", out id);
            try
            {
                string cmd = msg.TryGetValue("cmd", out var c) ? c as string : null;
                // Missing or non-object args become an empty dictionary, so the Str, Bool and List
                // lookups in Handle return their empty values instead of throwing.
                var args = (msg.TryGetValue("args", out var a) ? a as Dictionary<string, object> : null)
                           ?? new Dictionary<string, object>();
                object result = Handle(cmd, args);
                Reply(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "result", result } });
            }
            catch (Exception ex)
            {
                Storage.LogError(ex);
                Reply(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", ex.Message } });
            }
        }

        // ============================================================
        // PDF export
        // ============================================================
        /// <summary>Saves the current page to a PDF on disk, opens it and reports where it went. It
        /// runs on the UI thread through a `BeginInvoke` hop so the native
        /// <see cref="SaveFileDialog"/> is never shown inside the IPC back-pump.</summary>
        private async void SavePdf(Dictionary<string, object> msg)
        {
            object id = msg.ContainsKey("id") ? msg["id"] : null;
            try
            {
                var args = (msg.ContainsKey("args") ? msg["args"] as Dictionary<string, object> : null)
                           ?? new Dictionary<string, object>();
                // Checked before the dialog opens, so a control that is not yet initialized fails
                // with an error reply rather than after the user has picked a path.
                var core = _web.CoreWebView2 ?? throw new InvalidOperationException("WebView2 is not ready");

                // Name handling: "Invoice 12/3" becomes "Invoice 12-3" and then "Invoice
                // 12-3.pdf"; a null or blank name becomes "invoice.pdf"; "a.PDF" keeps its
                // extension because the check ignores case.
                string suggested = SafeFileName(Str(args, "name"));
                if (string.IsNullOrWhiteSpace(suggested)) suggested = "invoice.pdf";
                if (!suggested.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) suggested += ".pdf";

                string path;
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title = "حفظ المستند بصيغة PDF";
                    dlg.Filter = "ملف PDF (*.pdf)|*.pdf";
                    dlg.FileName = suggested;
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    dlg.OverwritePrompt = true;
                    // Cancelling is reported as success with a null result, not as an error, so
                    // the page can tell it apart from a failed export.
                    if (dlg.ShowDialog(_form) != DialogResult.OK) { Reply(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "result", null } }); return; }
                    path = dlg.FileName;
                }

                // A4 portrait given in inches (8.27 × 11.69) with zero margins, 100% scale,
                // backgrounds printed and no browser header or footer, so the page's own styling
                // decides the layout.
                var settings = core.Environment.CreatePrintSettings();
                settings.Orientation = CoreWebView2PrintOrientation.Portrait;
                settings.PageWidth = 8.27;
                settings.PageHeight = 11.69;
                settings.MarginLeft = settings.MarginRight = settings.MarginTop = settings.MarginBottom = 0.0;
                settings.ScaleFactor = 1.0;
                settings.ShouldPrintBackgrounds = true;
                settings.ShouldPrintHeaderAndFooter = false;

                // PrintToPdfAsync reports failure as false rather than throwing; that becomes an
                // IOException whose message reaches the page.
                if (!await core.PrintToPdfAsync(path, settings))
                    throw new IOException("تعذّر إنشاء ملف PDF. تأكد أن الملف غير مفتوح في برنامج آخر.");

                // Opening the finished file is best-effort: a failure is only logged and the reply
                // still reports success with the path.
                try { ShellOpen(path); } catch (Exception e) { Storage.LogError(e); }
                Reply(new Dictionary<string, object> { { "id", id }, { "ok", true },
                    { "result", new Dictionary<string, object> { { "path", path } } } });
            }
            catch (Exception ex)
            {
                Storage.LogError(ex);
                Reply(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", ex.Message } });
            }
        }

        /// <summary>
        /// Replaces each character Windows forbids in a file name with '-' and trims outer
        /// whitespace; null and empty come back unchanged, and the caller then swaps in the default
        /// name.
        /// </summary>
        private static string SafeFileName(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '-');
            return s.Trim();
        }

        /// <summary>
        /// Serializes and posts the payload to the page; while CoreWebView2 is null the reply is
        /// silently dropped.
        /// </summary>
        private void Reply(object payload) => _web.CoreWebView2?.PostWebMessageAsJson(_json.Serialize(payload));

        // ============================================================
        // Command dispatch (explicit allow-list)
        // ============================================================
        private object Handle(string cmd, Dictionary<string, object> args)
        {
            // Each case is a fixed verb with fixed argument keys; any other value, including null,
            // throws and becomes an error reply in Execute. Dialog verbs reach this point only
            // after the BeginInvoke hop in OnWebMessage.
            switch (cmd)
            {
                case "load": return Storage.Load();
                case "save": Storage.Save(Str(args, "json")); return true;
                case "snapshot": return Storage.Snapshot();
                case "quarantine": return Storage.Quarantine();
                case "listBackups": return Storage.ListBackups();
                case "readBackup": return Storage.ReadBackup(Str(args, "name"));
                // The [UI] prefix separates page-originated lines from native ones in the same
                // log.
                case "log": Storage.LogText("[UI] " + Str(args, "text")); return true;

                case "info":
                    return new Dictionary<string, object>
                    {
                        { "dataDir", Storage.DataDir },
                        { "dataFile", Storage.DataFile },
                        { "backupDir", Storage.BackupDir },
                        { "vaultDir", VaultDir },
                        { "version", Application.ProductVersion },
                        { "machine", Environment.MachineName }
                    };

                case "setTheme":
                    // Any value other than "dark", including a missing theme, turns the dark title
                    // bar off.
                    _form.SetDarkTitleBar(Str(args, "theme") == "dark");
                    return true;

                case "openPath":
                {
                    // Folders open in Explorer; files open in their own app only when their
                    // extension is allow-listed, otherwise they are selected in Explorer.
                    string p = Str(args, "path");
                    // The path is quoted so names containing spaces reach Explorer as one
                    // argument.
                    if (Directory.Exists(p)) { Process.Start("explorer.exe", "\"" + p + "\""); return true; }
                    // A path that is neither a folder nor a file returns false instead of
                    // throwing.
                    if (!File.Exists(p)) return false;
                    // Example: "a.HPT" lowercases to ".hpt", which is listed, so it opens in its
                    // registered app; "run.exe" is not listed, so Explorer only selects it.
                    if (OpenableExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                        ShellOpen(p);
                    else
                        Process.Start("explorer.exe", "/select,\"" + p + "\"");
                    return true;
                }

                case "reveal":
                {
                    string p = Str(args, "path");
                    // /select highlights the file inside its parent folder; a directory is opened
                    // directly; a path that is neither returns false.
                    if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\"");
                    else if (Directory.Exists(p)) Process.Start("explorer.exe", "\"" + p + "\"");
                    else return false;
                    return true;
                }

                case "openDataFolder":
                    // Created first so Explorer can open the folder even before any data has been
                    // saved.
                    Directory.CreateDirectory(Storage.DataDir);
                    Process.Start("explorer.exe", "\"" + Storage.DataDir + "\"");
                    return true;

                case "exists":
                    // One bool per input path, in the same order; a missing or non-list paths
                    // argument yields an empty array.
                    return List(args, "paths").Select(p => File.Exists(p) || Directory.Exists(p)).ToArray();

                case "stat":
                    // One StatFile record per path, in order; missing files come back with exists
                    // false rather than being dropped.
                    return List(args, "paths").Select(StatFile).ToArray();

                case "openUrl":
                    // Returns false for anything OpenExternalUrl rejects and true once the link
                    // has been handed to the shell.
                    return OpenExternalUrl(Str(args, "url"));

                case "pickFile":
                {
                    using (var dlg = new OpenFileDialog())
                    {
                        // Page-supplied title and filter win; the defaults apply only when the key
                        // is absent or null.
                        dlg.Title = Str(args, "title") ?? "اختر ملف";
                        dlg.Filter = Str(args, "filter") ?? "ملفات HP Tuners (*.hpt;*.hpl)|*.hpt;*.hpl|كل الملفات (*.*)|*.*";
                        // Only a literal JSON true enables multi-select; the string "true" does
                        // not.
                        dlg.Multiselect = Bool(args, "multi");
                        dlg.RestoreDirectory = true;
                        string dir = Str(args, "dir");
                        // A dir that is empty or does not exist is ignored, leaving the dialog at
                        // its own default start folder.
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.InitialDirectory = dir;
                        // Cancel returns an empty array, the same shape as a successful pick, so
                        // the page can iterate the result either way.
                        if (dlg.ShowDialog(_form) != DialogResult.OK) return new object[0];
                        // FileNames holds one entry in single-select mode too, so the reply is
                        // always an array of StatFile records.
                        return dlg.FileNames.Select(StatFile).ToArray();
                    }
                }

                case "pickFolder":
                {
                    using (var dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = Str(args, "title") ?? "اختر مجلد";
                        dlg.ShowNewFolderButton = true;
                        string dir = Str(args, "dir");
                        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) dlg.SelectedPath = dir;
                        // Null signals that the dialog was cancelled.
                        return dlg.ShowDialog(_form) == DialogResult.OK ? dlg.SelectedPath : null;
                    }
                }

                case "scanFolder":
                {
                    // At most 500 matching files are returned, in the order the walk finds them;
                    // extensions are compared after lowercasing, so ".HPT" counts as a tune.
                    string dir = Str(args, "path");
                    // A missing folder yields an empty list, not an error.
                    if (!Directory.Exists(dir)) return new object[0];
                    // The folder is walked manually so that a single directory the process may not
                    // read is skipped instead of aborting the whole scan with "Access to the path is
                    // denied". Only tune extensions are kept. This never writes to the source.
                    return EnumerateReadableFiles(dir)
                        .Where(f => TuneExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .Take(500)
                        .Select(StatFile)
                        .ToArray();
                }

                case "vault":
                    // A blank or missing vin lands in the NO-VIN bucket inside CopyToVault.
                    return CopyToVault(Str(args, "path"), Str(args, "vin"));

                case "hash":
                {
                    string p = Str(args, "path");
                    // Lowercase hex SHA-256 of the file, or null when the path is not an existing
                    // file.
                    return File.Exists(p) ? Sha256(p) : null;
                }

                case "exportBackup":
                {
                    using (var dlg = new SaveFileDialog())
                    {
                        dlg.Title = "حفظ نسخة احتياطية";
                        dlg.Filter = "نسخة Tuner CRM (*.json)|*.json";
                        // The suggested name is stamped with the local date in yyyy-MM-dd form.
                        dlg.FileName = "TunerCRM-backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json";
                        // Cancel returns null, and the page-supplied json is written only after a
                        // path has been chosen.
                        if (dlg.ShowDialog(_form) != DialogResult.OK) return null;
                        // UTF8Encoding(false) writes the text without a byte-order mark.
                        File.WriteAllText(dlg.FileName, Str(args, "json"), new UTF8Encoding(false));
                        return dlg.FileName;
                    }
                }

                case "importBackup":
                {
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Title = "استرجاع نسخة احتياطية";
                        dlg.Filter = "نسخة Tuner CRM (*.json)|*.json";
                        if (dlg.ShowDialog(_form) != DialogResult.OK) return null;
                        // Returns the chosen file's text for the page to parse; no content check
                        // happens here beyond reading it as UTF-8.
                        return File.ReadAllText(dlg.FileName, Encoding.UTF8);
                    }
                }

                default:
                    // The unknown verb is echoed in the error message that Execute sends back.
                    throw new InvalidOperationException("Unknown command: " + cmd);
            }
        }

        /// <summary>Recursive enumeration that skips directories the process cannot enter and
        /// never descends INTO a reparse point (install stubs, junctions). Following those can loop
        /// back to the source and list the same tune twice or throw again one level deeper.</summary>
        private static IEnumerable<string> EnumerateReadableFiles(string root)
        {
            // An explicit stack gives a depth-first walk without recursion; the visiting order
            // follows the stack, so subfolders pushed last are scanned first.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                string dir = pending.Pop();
                // Preset to empty so a folder whose listing throws yields nothing and the walk
                // goes on with the rest of the stack.
                string[] files = new string[0];
                try
                {
                    // Files are listed before subfolders, so if the subfolder listing fails after
                    // GetFiles succeeded, this folder's files are still yielded.
                    files = Directory.GetFiles(dir);
                    foreach (var sub in Directory.GetDirectories(dir))
                    {
                        // Reparse points are returned by GetDirectories but never pushed, so their
                        // contents are not scanned while ordinary subfolders are.
                        if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) pending.Push(sub);
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException) { }
                // The yield sits outside the try because C# does not allow yield return inside a
                // try block that has a catch clause.
                foreach (var f in files) yield return f;
            }
        }

        // ============================================================
        // Vault — ORIGINAL tunes in an app-owned store.
        // The source is only read; the vaulted copy is marked read-only.
        // ============================================================
        public static readonly string VaultDir = Path.Combine(Storage.DataDir, "vault");

        /// <summary>
        /// Lowercase with the leading dot, matching the Path.GetExtension(...).ToLowerInvariant()
        /// form that scanFolder compares against.
        /// </summary>
        private static readonly string[] TuneExtensions = { ".hpt", ".hpl", ".csv", ".bin", ".xml" };

        /// <summary>Every extension the app may ask Windows to open. An explicit allow-list, never a
        /// wildcard.</summary>
        internal static readonly string[] OpenableExtensions =
        {
            ".hpt", ".hpl",
            ".hpe",
            ".csv", ".bin", ".xml",
            ".txt", ".log",
            ".pdf",
            ".png", ".jpg", ".jpeg", ".webp",
            ".zip", ".rar", ".7z",
            ".xlsx", ".docx"
        };

        /// <summary>Verbs whose dialog MUST be opened on the next pump tick; see OnWebMessage.</summary>
        private static readonly HashSet<string> DialogCommands = new HashSet<string>
            { "pickFile", "pickFolder", "exportBackup", "importBackup" };

        /// <summary>
        /// Copies an original into its VIN's vault folder and returns a StatFile record plus sha256
        /// and duplicate. It hashes the source, looks for a byte-identical file in the bucket,
        /// otherwise picks a free name, copies, re-hashes the copy and only then marks it
        /// read-only.
        /// </summary>
        private object CopyToVault(string source, string vin)
        {
            // A missing source throws, so Execute replies with an error.
            if (!File.Exists(source)) throw new FileNotFoundException("الملف غير موجود", source);

            // The VIN is trimmed and upper-cased before sanitizing, so " 1abc " and "1ABC" share
            // one folder; null or blank becomes NO-VIN.
            string bucket = Path.Combine(VaultDir, SafeName(string.IsNullOrWhiteSpace(vin) ? "NO-VIN" : vin.Trim().ToUpperInvariant()));
            // Also creates the vault root, and does nothing if the folder already exists.
            Directory.CreateDirectory(bucket);

            // Hashed once up front; this value is compared with every existing file and with the
            // finished copy.
            string hash = Sha256(source);

            // Byte-identical already vaulted → return that copy, no duplicate blob.
            foreach (var existing in Directory.GetFiles(bucket))
            {
                // Every file already in the bucket is hashed on each call, so the cost grows with
                // the bucket's total size.
                if (Sha256(existing) == hash)
                {
                    // The existing copy's own name and path are returned, so the page points at
                    // the earlier vaulted file rather than the new source name.
                    var info = StatFile(existing);
                    info["sha256"] = hash;
                    info["duplicate"] = true;
                    return info;
                }
            }

            // Same name, different bytes → never overwrite one original with another.
            string baseName = Path.GetFileNameWithoutExtension(source);
            string ext = Path.GetExtension(source);
            string target = Path.Combine(bucket, baseName + ext);
            // Example: with a.hpt and a (2).hpt already present, the loop tries a (2).hpt and
            // settles on a (3).hpt; n starts at 2 so the first suffix is (2).
            int n = 2;
            while (File.Exists(target)) target = Path.Combine(bucket, baseName + " (" + n++ + ")" + ext);

            // Without the overwrite flag File.Copy throws if a file appeared at the target in the
            // meantime.
            File.Copy(source, target);

            // Verify: what landed in the vault must match the source hash.
            if (Sha256(target) != hash)
            {
                // The mismatched copy is removed before throwing, so no unverified file stays in
                // the vault.
                File.Delete(target);
                throw new IOException("تغيّر الملف أثناء نسخه. أغلق برنامج البرمجة ثم أعد المحاولة.");
            }

            // Read-only is set only after verification, which is why the delete above can still
            // remove a mismatched copy.
            File.SetAttributes(target, File.GetAttributes(target) | FileAttributes.ReadOnly);

            var result = StatFile(target);
            result["sha256"] = hash;
            result["duplicate"] = false;
            return result;
        }

        // ============================================================
        // Helpers
        // ============================================================
        private static Dictionary<string, object> StatFile(string path)
        {
            // Always carries path, name and exists; size, modified, ext and readOnly are added
            // only when the file exists.
            var o = new Dictionary<string, object> { { "path", path }, { "name", Path.GetFileName(path) }, { "exists", false } };
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists)
                {
                    o["exists"] = true;
                    o["size"] = fi.Length;
                    // Local last-write time in a sortable, culture-invariant form with no time
                    // zone.
                    o["modified"] = fi.LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    o["ext"] = fi.Extension.ToLowerInvariant();
                    o["readOnly"] = fi.IsReadOnly;
                }
            }
            catch { }
            // Errors while reading file info are swallowed, and the record is returned with
            // whatever was filled in so far.
            return o;
        }

        /// <summary>
        /// Streams the file instead of loading it whole and returns 64 lowercase hex characters,
        /// the form that CopyToVault compares and the hash verb returns.
        /// </summary>
        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Replaces invalid file-name characters with '_'; unlike SafeFileName it does not trim,
        /// and its caller never passes null or blank.
        /// </summary>
        private static string SafeName(string s)
        {
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            return s;
        }

        // ============================================================
        // Shell open
        // ============================================================
        /// <summary>Hands a path to the registered application.</summary>
        public static void ShellOpen(string target)
        {
            // UseShellExecute lets Windows pick the app registered for the file type or URL
            // scheme; the extension and scheme allow-lists are applied in openPath and
            // OpenExternalUrl, not here.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        // ============================================================
        // Links — opened ONLY in the default handler.
        // Scheme is allow-listed: file:// and custom schemes must never reach the shell.
        // ============================================================
        public static bool OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri uri;
            // Relative or malformed strings fail TryCreate and return false.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            string scheme = uri.Scheme.ToLowerInvariant();
            if (scheme != "https" && scheme != "http" && scheme != "mailto" && scheme != "tel" && scheme != "whatsapp") return false;
            // AbsoluteUri is the parsed, normalized form, so the shell receives what passed the
            // scheme check rather than the raw input.
            ShellOpen(uri.AbsoluteUri);
            return true;
        }

        private static string Str(Dictionary<string, object> a, string key)
        {
            // Null when the key is missing or its value is null; numbers and booleans become their
            // string form through Convert.ToString.
            return a.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : null;
        }

        private static bool Bool(Dictionary<string, object> a, string key)
        {
            return a.TryGetValue(key, out var v) && v is bool && (bool)v;
        }

        private static IEnumerable<string> List(Dictionary<string, object> a, string key)
        {
            // Accepts any non-string sequence, drops null entries and stringifies the rest; a
            // string is refused so it is not split into characters, and a non-sequence yields an
            // empty list.
            return a.TryGetValue(key, out var v) && v is IEnumerable && !(v is string)
                ? ((IEnumerable)v).Cast<object>().Where(x => x != null).Select(x => x.ToString()).ToList()
                : Enumerable.Empty<string>();
        }
    }
}
