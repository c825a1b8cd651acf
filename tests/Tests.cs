/*
 * Runs each job through the program as it joins itself: MainForm + Bridge behind the WebView2
 * stand-in, whose page channel (standard input and output) these tests take over. The data folder
 * is a temporary one; the account and sync jobs talk to the stand-in cloud server in stubs/, and
 * explorer.exe and the opener are the stand-ins in stubs/. Prints each failure and a count; the exit
 * code is 1 when any test failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TunerCRMApp;

internal static class Tests
{
    private static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };
    private static readonly string Temp = Path.Combine(Path.GetTempPath(), "tunercrm-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string Data = Path.Combine(Temp, "TunerCRM");
    private static readonly string Work = Path.Combine(Temp, "work");
    private static readonly string Opened = Path.Combine(Temp, "opened.log");
    private static readonly BlockingCollection<string> PageInput = new();
    private static readonly List<Dictionary<string, object>> Replies = new();
    private static readonly List<string> ServerLines = new();
    private static readonly Dictionary<string, int> CodesTaken = new();
    private static string _api = "";
    private static MainForm? _form;
    private static int _id;

    private static int Main()
    {
        var report = Console.Out;
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Work);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("STUB_LOG", Opened);
        var server = StartServer();
        File.WriteAllText(Path.Combine(Data, "config.json"), Json.Serialize(new { ApiBaseUrl = _api }));

        Console.SetIn(new ChannelReader());
        Console.SetOut(new ChannelWriter());
        var ui = new Thread(() => Application.Run(_form = new MainForm()));
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        int failed = 0, passed = 0;
        foreach (var test in typeof(Tests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                     .Where(m => m.Name.StartsWith("Test", StringComparison.Ordinal)).OrderBy(m => m.MetadataToken))
        {
            try { test.Invoke(null, null); passed++; }
            catch (TargetInvocationException ex) { failed++; report.WriteLine("FAIL " + test.Name + ": " + ex.InnerException!.Message); }
        }
        report.WriteLine(passed + " passed, " + failed + " failed");
        server.Kill();
        Environment.Exit(failed == 0 ? 0 : 1);
        return 0;
    }

    // ============================================================
    // Local jobs: build, start and the local verbs
    // ============================================================
    private static void TestInfo()
    {
        var info = (Dictionary<string, object>)Result("info")!;
        Check(Equals(info["dataDir"], Data) && Equals(info["vaultDir"], Path.Combine(Data, "vault")), "info names the data folder");
        Check(!string.IsNullOrEmpty(info["version"] as string), "info carries a version");
    }

    private static void TestLoadSave()
    {
        Check(Result("load") == null, "load before any save is null");
        Check(Equals(Result("save", new { json = "{\"cars\":[1]}" }), true), "save answers true");
        Check(Equals(Result("load"), "{\"cars\":[1]}"), "load returns what was saved");
    }

    private static void TestSnapshotListAndReadBackup()
    {
        var first = (string)Result("snapshot")!;
        Result("save", new { json = "{\"cars\":[2]}" });
        Thread.Sleep(20);
        var second = (string)Result("snapshot")!;
        var list = (object[])Result("listBackups")!;
        Check(list.Length == 2 && Equals(list[0], second) && Equals(list[1], first), "listBackups names the newest first");
        Check(Equals(Result("readBackup", new { name = first }), "{\"cars\":[1]}"), "readBackup returns that backup's text");
        foreach (var name in new[] { "../data.json", Path.Combine(Data, "data.json"), "" })
            Check(Equals(Send("readBackup", new { name })["ok"], false), "readBackup refuses " + name);
    }

    private static void TestQuarantine()
    {
        Result("save", new { json = "{broken" });
        var moved = (string)Result("quarantine")!;
        Check(File.ReadAllText(moved) == "{broken" && Result("load") == null, "quarantine moves the data file aside");
    }

    private static void TestLog()
    {
        Result("log", new { text = "hello from the page" });
        Check(File.ReadAllText(Path.Combine(Data, "app.log")).Contains("[UI] hello from the page"), "log writes a [UI] line");
    }

    private static void TestExistsAndStat()
    {
        string file = Write("stat.hpt", "abc");
        var exists = (object[])Result("exists", new { paths = new[] { file, Work, file + ".missing" } })!;
        Check(exists.SequenceEqual(new object[] { true, true, false }), "exists answers per path");
        var stat = ((object[])Result("stat", new { paths = new[] { file, file + ".missing" } })!).Cast<Dictionary<string, object>>().ToArray();
        Check(Equals(stat[0]["size"], 3) && Equals(stat[0]["ext"], ".hpt") && Equals(stat[1]["exists"], false), "stat describes each path");
    }

    private static void TestHash()
    {
        Check(Equals(Result("hash", new { path = Write("hash.bin", "abc") }), "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"), "hash is the SHA-256");
        Check(Result("hash", new { path = Path.Combine(Work, "none.bin") }) == null, "hash of a missing file is null");
    }

    private static void TestScanFolder()
    {
        string dir = Path.Combine(Work, "scan");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.HPT"), "1");
        File.WriteAllText(Path.Combine(dir, "b.txt"), "2");
        File.WriteAllText(Path.Combine(dir, "sub", "c.bin"), "3");
        var found = ((object[])Result("scanFolder", new { path = dir })!).Cast<Dictionary<string, object>>().Select(f => (string)f["name"]).OrderBy(n => n);
        Check(found.SequenceEqual(new[] { "a.HPT", "c.bin" }), "scanFolder finds tune files in subfolders");
        Check(((object[])Result("scanFolder", new { path = Path.Combine(Work, "none") })!).Length == 0, "a missing folder scans empty");
    }

    private static void TestVault()
    {
        string source = Write("tune.hpt", "original");
        var first = (Dictionary<string, object>)Result("vault", new { path = source, vin = " 1abc " })!;
        Check(Equals(first["path"], Path.Combine(Data, "vault", "1ABC", "tune.hpt")) && Equals(first["readOnly"], true) && Equals(first["duplicate"], false), "vault copies into the VIN bucket, read-only");
        var again = (Dictionary<string, object>)Result("vault", new { path = source, vin = "1ABC" })!;
        Check(Equals(again["duplicate"], true) && Equals(again["path"], first["path"]), "an identical copy is reused");
        File.WriteAllText(source, "changed");
        var other = (Dictionary<string, object>)Result("vault", new { path = source, vin = "1ABC" })!;
        Check(Equals(other["name"], "tune (2).hpt"), "different bytes under the same name get a new name");
        Check(Equals(((Dictionary<string, object>)Result("vault", new { path = source })!)["path"], Path.Combine(Data, "vault", "NO-VIN", "tune.hpt")), "no VIN goes to NO-VIN");
        Check(Equals(Send("vault", new { path = source + ".missing" })["ok"], false), "a missing source is an error");
    }

    private static void TestBridgeErrors()
    {
        PageInput.Add("this is not json");
        var unknown = Send("noSuchVerb");
        Check(Equals(unknown["ok"], false) && Equals(unknown["error"], "Unknown command: noSuchVerb"), "an unknown verb is refused by name");
        lock (Replies) Check(Replies.Count == 0, "an unparsable message gets no reply");
    }

    // ============================================================
    // Shell, dialog, theme and PDF jobs
    // ============================================================
    private static void TestSetTheme()
    {
        Check(Equals(Result("setTheme", new { theme = "dark" }), true) && Equals(Result("setTheme", new { theme = "light" }), true), "setTheme answers true");
    }

    private static void TestExplorerVerbs()
    {
        string file = Write("run.exe", "x");
        Result("openDataFolder");
        Result("openPath", new { path = Work });
        Result("openPath", new { path = file });
        Result("reveal", new { path = file });
        Check(Equals(Result("openPath", new { path = file + ".missing" }), false) && Equals(Result("reveal", new { path = file + ".missing" }), false), "a missing path answers false");
        Thread.Sleep(500);
        var lines = File.ReadAllLines(Opened);
        Check(lines.Contains("explorer.exe " + Data) && lines.Contains("explorer.exe " + Work)
              && lines.Count(l => l == "explorer.exe /select," + file) == 2, "explorer.exe is asked to open and select");
    }

    private static void TestOpenExternalUrlSchemes()
    {
        foreach (var url in new[] { "file:///etc/passwd", "javascript:alert(1)", "ftp://x.example/", "relative/path", "" })
            Check(!Bridge.OpenExternalUrl(url), url + " is refused");
        foreach (var url in new[] { "https://x.example/a", "http://x.example/", "mailto:a@x.example", "tel:+15550100", "whatsapp://send?phone=1" })
            Check(Send("openUrl", new { url }) is var r && !(Equals(r["ok"], true) && Equals(r["result"], false)), url + " reaches the shell");
    }

    private static void TestPickFile()
    {
        string file = Write("pick.hpt", "p");
        var (ok, _) = Dialog("pickFile", new { dir = Work }, file);
        Check(((Dictionary<string, object>)((object[])ok["result"])[0])["path"].Equals(file), "pickFile returns the chosen file");
        var (cancel, _) = Dialog("pickFile", null, null);
        Check(((object[])cancel["result"]).Length == 0, "cancel returns an empty list");
    }

    private static void TestPickFolder()
    {
        Check(Equals(Dialog("pickFolder", new { dir = Work }, "").reply["result"], Work), "pickFolder returns the folder");
        Check(Dialog("pickFolder", new { dir = Work }, null).reply["result"] == null, "cancel returns null");
    }

    private static void TestExportAndImportBackup()
    {
        string target = Path.Combine(Work, "export.json");
        var (export, suggested) = Dialog("exportBackup", new { json = "{\"n\":1}" }, target);
        Check(Equals(export["result"], target) && File.ReadAllText(target) == "{\"n\":1}", "exportBackup writes the page's json");
        Check(suggested == "TunerCRM-backup-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", "exportBackup suggests a dated name");
        Check(Equals(Dialog("importBackup", null, target).reply["result"], "{\"n\":1}"), "importBackup returns the file's text");
        Check(Dialog("exportBackup", new { json = "x" }, null).reply["result"] == null, "cancel returns null");
    }

    private static void TestSavePdf()
    {
        string target = Path.Combine(Work, "out.pdf");
        var (saved, suggested) = Dialog("savePdf", new { name = "Invoice 12/3" }, target);
        Check(suggested == "Invoice 12-3.pdf", "the name is made safe and gets .pdf");
        Check(Equals(((Dictionary<string, object>)saved["result"])["path"], target), "savePdf answers the path");
        string pdf = File.ReadAllText(target);
        Check(pdf.StartsWith("%PDF-") && pdf.Contains("/MediaBox [0 0 595.44 841.68]"), "an A4 PDF is written");
        Check(Dialog("savePdf", new { name = " " }, null) is var (cancel, blank) && blank == "invoice.pdf" && cancel["result"] == null && Equals(cancel["ok"], true), "a blank name becomes invoice.pdf; cancel answers null");
    }

    // ============================================================
    // Account and sync jobs against the stand-in server
    // ============================================================
    private static void TestAuthStatusAndSkip()
    {
        var status = (Dictionary<string, object>)Result("authStatus")!;
        Check(Equals(status["mode"], "local") && Equals(status["welcomeSeen"], false), "a new install is local");
        Check(Equals(((Dictionary<string, object>)Result("authSkip")!)["welcomeSeen"], true), "authSkip marks the welcome seen");
    }

    private static void TestRegisterAndVerify()
    {
        var invalid = Send("authRegister", new { email = "bad", password = "short", shopName = "" });
        Check(Equals(invalid["code"], "validation_failed") && Equals(invalid["error"], "يُرجى مراجعة الحقول المظللة."), "bad fields are refused");
        var registered = (Dictionary<string, object>)Result("authRegister", new { email = "a@x.example", password = "password1", shopName = "Shop A", displayName = "Ann" })!;
        Check(Equals(registered["resendAfterSeconds"], 60), "register answers the resend delay");
        string code = TakeCode("a@x.example");
        var wrong = Send("authVerify", new { email = "a@x.example", code = code == "000000" ? "111111" : "000000" });
        Check(Equals(wrong["code"], "code_invalid") && Equals(wrong["error"], "رمز التحقق غير صحيح. المحاولات المتبقية: 4"), "a wrong code tells the attempts left");
        var status = (Dictionary<string, object>)Result("authVerify", new { email = "A@x.example ", code })!;
        Check(Equals(status["signedIn"], true) && Equals(status["workspaceName"], "Shop A") && Equals(status["displayName"], "Ann"), "verify signs in");
    }

    private static void TestLogoutAndLogin()
    {
        Check(Equals(((Dictionary<string, object>)Result("authLogout")!)["mode"], "local"), "logout returns to local mode");
        var wrong = Send("authLogin", new { email = "a@x.example", password = "wrong-password" });
        Check(Equals(wrong["code"], "invalid_credentials") && Equals(wrong["error"], "البريد الإلكتروني أو كلمة المرور غير صحيحة."), "a wrong password is refused");
        Check(Equals(((Dictionary<string, object>)Result("authLogin", new { email = "a@x.example", password = "password1" })!)["signedIn"], true), "a known device signs in");
    }

    private static void TestLoginNeedsVerification()
    {
        Result("authRegister", new { email = "b@x.example", password = "password2", shopName = "Shop B" });
        TakeCode("b@x.example");
        Check(Equals(((Dictionary<string, object>)Result("authLogin", new { email = "b@x.example", password = "password2" })!)["needsVerification"], true), "an unverified account needs verification");
        var resend = (Dictionary<string, object>)Result("authResend", new { email = "b@x.example", purpose = "verify-email" })!;
        TakeCode("b@x.example");
        Check(Equals(resend["resendAfterSeconds"], 60), "authResend answers the resend delay");
        Check(Equals(((Dictionary<string, object>)Result("authVerify", new { email = "b@x.example", code = TakeCode("b@x.example") })!)["signedIn"], true), "the resent code verifies");
        Check(Equals(((Dictionary<string, object>)Result("authVerify", new { email = "c@x.example", code = "123456" })!)["needsLogin"], true), "verify for another e-mail needs a login");
    }

    private static void TestLoginNeedsDeviceCode()
    {
        Http("auth/register", new { email = "c@x.example", password = "password3", shopName = "Shop C" });
        Http("auth/verify-email", new { email = "c@x.example", password = "password3", code = TakeCode("c@x.example"), deviceId = "another-device" });
        Check(Equals(((Dictionary<string, object>)Result("authLogin", new { email = "c@x.example", password = "password3" })!)["needsDeviceCode"], true), "a new device needs a code");
        Check(Equals(((Dictionary<string, object>)Result("authVerifyDevice", new { email = "c@x.example", code = TakeCode("c@x.example") })!)["email"], "c@x.example"), "the device code signs in");
    }

    private static void TestForgotAndReset()
    {
        Check(Equals(((Dictionary<string, object>)Result("authForgot", new { email = "a@x.example" })!)["ok"], true), "authForgot answers ok");
        Result("authReset", new { email = "a@x.example", code = TakeCode("a@x.example"), newPassword = "password9" });
        Result("authLogout");
        Check(Equals(Send("authLogin", new { email = "a@x.example", password = "password1" })["code"], "invalid_credentials"), "the old password no longer works");
        Check(Equals(((Dictionary<string, object>)Result("authLogin", new { email = "a@x.example", password = "password9" })!)["signedIn"], true), "the new password signs in");
    }

    private static void TestTokenRenewalRotatesRefreshToken()
    {
        string old = (string)((Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(Path.Combine(Data, "session.json"))))["RefreshToken"];
        var sessions = ((object[])Result("sessionsList")!).Cast<Dictionary<string, object>>().ToArray();
        Check(sessions.Count(s => Equals(s["current"], true)) == 1, "sessionsList marks the current session");
        lock (ServerLines) Check(ServerLines.Any(l => l == "POST /api/v1/auth/refresh 200"), "the expiring access token was renewed");
        Check(Http("auth/refresh", new { refreshToken = old }).Contains("refresh_invalid"), "the old refresh token no longer works");
    }

    private static void TestSyncState()
    {
        Check(Result("syncStateLoad") == null, "no sync state at first");
        Result("syncStateSave", new { json = "{\"cursor\":\"0\"}" });
        Result("syncStateSave", new { json = "{\"cursor\":\"1\"}" });
        Check(Equals(Result("syncStateLoad"), "{\"cursor\":\"1\"}"), "syncStateLoad returns the saved state");
    }

    private static void TestSyncApi()
    {
        string pushed = SyncApi("POST", "sync/push", "{\"changes\":[{\"car\":1},{\"car\":2}]}");
        Check(pushed.Contains("0000000000000002"), "push answers the new cursor");
        string pulled = SyncApi("GET", "sync/pull?since=0000000000000001&limit=10", null);
        Check(pulled.Contains("\"car\":2") && !pulled.Contains("\"car\":1"), "pull returns changes after since");
        Check(SyncApi("POST", "sync/bootstrap", "{}").Contains("\"car\":1"), "bootstrap returns all changes");
        string invoice = SyncApi("POST", "jobs/job-7/issue-invoice", "{}");
        Check(invoice.Contains("\"invoiceNumber\":1") && SyncApi("POST", "jobs/job-7/issue-invoice", "{}") == invoice, "an invoice number is issued once per job");
        foreach (var (method, path) in new[] { ("GET", "sync/push"), ("POST", "sync/pull?since=&limit=1"), ("GET", "sync/pull?since=0&limit=1&x=1"), ("POST", "files") })
        {
            var refused = Send("syncApi", new { method, path, json = "{}" });
            Check(Equals(refused["ok"], false) && Equals(refused["error"], "حدث خطأ غير متوقع. حاول مرة أخرى."), method + " " + path + " is not allowed");
        }
        Check(File.ReadAllText(Path.Combine(Data, "app.log")).Contains("Route not allowed: sync/push"), "the refused route is logged");
    }

    private static void TestSyncFiles()
    {
        string vaulted = (string)((Dictionary<string, object>)Result("vault", new { path = Write("cloud.hpt", "tune bytes"), vin = "V1" })!)["path"];
        string blobId = (string)((Dictionary<string, object>)Result("syncFileUpload", new { path = vaulted })!)["blobId"];
        var outside = Send("syncFileUpload", new { path = Write("outside.hpt", "x") });
        Check(Equals(outside["code"], "not_found") && Equals(outside["error"], "العنصر المطلوب غير موجود."), "a file outside the vault is not uploaded");
        var downloaded = (Dictionary<string, object>)Result("syncFileDownload", new { blobId, name = "cloud.hpt", vin = "v2" })!;
        string path = (string)downloaded["path"];
        Check(path == Path.Combine(Data, "vault", "V2", "cloud.hpt") && File.ReadAllText(path) == "tune bytes" && new FileInfo(path).IsReadOnly, "download lands read-only in the VIN bucket");
        var mismatch = Send("syncFileDownload", new { blobId, sha256 = new string('0', 64), name = "x.hpt", vin = "V2" });
        Check(Equals(mismatch["code"], "file_hash_mismatch"), "a wrong hash is refused");
    }

    /// <summary>Last: revoking this session ends it, and the heartbeat tells the page.</summary>
    private static void TestRevokeEndsSession()
    {
        Check(Equals(Send("sessionsRevoke", new { id = "not-a-guid" })["code"], "not_found"), "a non-GUID id is not found");
        var current = ((object[])Result("sessionsList")!).Cast<Dictionary<string, object>>().First(s => Equals(s["current"], true));
        Check(Equals(((Dictionary<string, object>)Result("sessionsRevoke", new { id = current["id"] })!)["ok"], true), "sessionsRevoke answers ok");
        var ended = Await(r => r.ContainsKey("evt"), 90);
        Check(Equals(ended["evt"], "sessionEnded") && Equals(ended["reason"], "session_revoked"), "the heartbeat sends sessionEnded");
        Check(Equals(((Dictionary<string, object>)Result("authStatus")!)["mode"], "signedOut"), "the status is signed out");
    }

    // ============================================================
    // Helpers
    // ============================================================
    private static void Check(bool condition, string what)
    {
        if (!condition) throw new Exception(what);
    }

    private static string Write(string name, string text)
    {
        string path = Path.Combine(Work, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Posts one page message through the stand-in's channel and waits for its reply.</summary>
    private static Dictionary<string, object> Send(string cmd, object? args = null)
    {
        int id = Interlocked.Increment(ref _id);
        PageInput.Add(Json.Serialize(new { id, cmd, args }));
        return Await(r => r.TryGetValue("id", out var v) && Equals(v, id), 60);
    }

    private static object? Result(string cmd, object? args = null)
    {
        var reply = Send(cmd, args);
        Check(Equals(reply["ok"], true), cmd + " failed: " + (reply.TryGetValue("error", out var e) ? e : ""));
        return reply["result"];
    }

    private static string SyncApi(string method, string path, string? json)
        => (string)((Dictionary<string, object>)Result("syncApi", new { method, path, json })!)["text"];

    private static Dictionary<string, object> Await(Func<Dictionary<string, object>, bool> match, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        lock (Replies)
        {
            while (true)
            {
                var reply = Replies.FirstOrDefault(match);
                if (reply != null) { Replies.Remove(reply); return reply; }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException("no reply");
                Monitor.Wait(Replies, left);
            }
        }
    }

    /// <summary>Sends a dialog command and answers the dialog MainForm shows: OK with the given
    /// file name ("" keeps the dialog's own), or Cancel for null. Returns the reply and the name
    /// the dialog suggested.</summary>
    private static (Dictionary<string, object> reply, string suggested) Dialog(string cmd, object? args, string? answer)
    {
        string suggested = "";
        var driver = Task.Run(() =>
        {
            Form? dialog = null;
            for (int i = 0; i < 300 && dialog == null; i++, Thread.Sleep(50))
                try { dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Owner == _form && f.Visible); }
                catch (InvalidOperationException) { }
            Check(dialog != null, cmd + " opens a dialog owned by MainForm");
            dialog!.Invoke(new Action(() =>
            {
                var controls = Controls(dialog).ToList();
                var name = controls.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
                suggested = name?.Text ?? "";
                if (!string.IsNullOrEmpty(answer)) name!.Text = answer;
                controls.OfType<Button>().First(b => answer == null ? b.Text == "Cancel" : b.Text is "Open" or "Save" or "OK").PerformClick();
            }));
        });
        var reply = Send(cmd, args);
        driver.Wait();
        return (reply, suggested);
    }

    private static IEnumerable<Control> Controls(Control parent)
        => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

    private static Process StartServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _api = "http://127.0.0.1:" + port + "/api/v1/";
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloudApiServer.exe");
        // Access tokens live 30 s, so the client renews before each call.
        var server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " 30") { UseShellExecute = false, RedirectStandardOutput = true })!;
        server.OutputDataReceived += (_, e) => { if (e.Data != null) lock (ServerLines) { ServerLines.Add(e.Data); Monitor.PulseAll(ServerLines); } };
        server.BeginOutputReadLine();
        WaitLine(lines => lines.FirstOrDefault(l => l.StartsWith("listening", StringComparison.Ordinal)));
        return server;
    }

    private static string WaitLine(Func<List<string>, string?> find)
    {
        lock (ServerLines)
        {
            for (var end = DateTime.UtcNow.AddSeconds(30); ; Monitor.Wait(ServerLines, TimeSpan.FromSeconds(1)))
            {
                var line = find(ServerLines);
                if (line != null) return line;
                if (DateTime.UtcNow > end) throw new TimeoutException("server printed no such line");
            }
        }
    }

    /// <summary>The next code the server "mailed" to this address, read from its console.</summary>
    private static string TakeCode(string email)
    {
        CodesTaken.TryGetValue(email, out int taken);
        string line = WaitLine(lines => lines.Where(l => l.StartsWith("code " + email + " ", StringComparison.Ordinal)).Skip(taken).FirstOrDefault());
        CodesTaken[email] = taken + 1;
        return line.Substring(line.LastIndexOf(' ') + 1);
    }

    private static string Http(string path, object body)
    {
        using var web = new WebClient();
        web.Headers[HttpRequestHeader.ContentType] = "application/json";
        try { return web.UploadString(_api + path, Json.Serialize(body)); }
        catch (WebException ex) when (ex.Response != null) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
    }

    /// <summary>The page's side of the stand-in's channel: what the tests post.</summary>
    private sealed class ChannelReader : TextReader
    {
        public override string ReadLine() => PageInput.Take();
    }

    /// <summary>What the program posts to the page, parsed into Replies.</summary>
    private sealed class ChannelWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        public override void WriteLine(string? value)
        {
            lock (Replies) { Replies.Add((Dictionary<string, object>)Json.DeserializeObject(value!)); Monitor.PulseAll(Replies); }
        }
    }
}
