/*
 * Runs the account side of the desktop shell and keeps its local settings. The shell sends a
 * command name and arguments to HandleAsync. Sign-in, verification, password and session commands
 * call the API through ApiClient, and every other command goes to CloudBridge over the same
 * client. Any ApiException is rethrown as an AccountException that carries a user-facing Arabic
 * message. Credentials from a register or login attempt that still needs a code are held in memory
 * for up to ten minutes, so the verify step can sign in without asking again. The settings are
 * read once at construction and rewritten after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TunerCRMApp;

/// <summary>A failed account command: an Arabic message for the user plus the server's code
/// and error details.</summary>
internal sealed class AccountException : Exception
{
    /// <summary>
    /// Details falls back to an empty dictionary, so the shell can read it without checking for
    /// null.
    /// </summary>
    public AccountException(string message, string code,
        IDictionary<string, object>? details = null) : base(message)
    {
        Code = code;
        Details = details ?? new Dictionary<string, object>();
    }

    public string Code { get; }
    public IDictionary<string, object> Details { get; }
}

/// <summary>
/// Account bridge: sign-in, registration, verification and session commands against the
/// cloud API, with every other command passed on to the cloud bridge. It also keeps the
/// local configuration (API address, device id, welcome and session-ended flags).
/// </summary>
internal sealed class AccountService
{
    /// <summary>
    /// The trailing slash matters because HttpClient resolves relative paths such as "auth/login"
    /// beneath the last slash of the base address; without it the final segment would be replaced.
    /// </summary>
    private const string DefaultApiBaseUrl = "https://crm-api.example/api/v1/";
    private static readonly string ConfigFile = Path.Combine(Storage.DataDir, "config.json");

    /// <summary>
    /// Serialized by JavaScriptSerializer with the property names as JSON keys, so keys missing
    /// from an older file keep their defaults.
    /// </summary>
    private sealed class Config
    {
        public string? ApiBaseUrl { get; set; }
        public string? DeviceId { get; set; }
        public bool WelcomeSeen { get; set; }
        public bool SessionEnded { get; set; }
    }

    private readonly Config _config;
    private readonly ApiClient _api;
    private readonly CloudBridge _cloud;
    /// <summary>
    /// The pending email and password exist only in memory and are never written to config.json.
    /// They are set by Remember and cleared by ForgetPending or by the ten-minute check in
    /// VerifyAsync.
    /// </summary>
    private string? _pendingEmail;
    private string? _pendingPassword;
    private DateTime _pendingSinceUtc;

    /// <summary>Raised when the server ends the session.</summary>
    public event Action<string>? SessionEnded;

    /// <summary>
    /// The settings must load first because the API address comes from them. The cloud bridge is
    /// given the same client, so it shares the in-memory access token and the single renewal.
    /// </summary>
    public AccountService()
    {
        _config = LoadConfig();
        _api = new ApiClient(BaseAddress(_config.ApiBaseUrl ?? DefaultApiBaseUrl));
        _cloud = new CloudBridge(_api);
        // This handler runs when a refresh is refused with a 401. ApiClient has already cleared
        // the token store by then, so Status reports "signedOut" from now on instead of "local".
        _api.SessionEnded += reason =>
        {
            // The server ended the session; remember it so the shell shows signed out.
            _config.SessionEnded = true;
            SaveConfig();
            SessionEnded?.Invoke(reason);
        };
    }

    private readonly System.Windows.Forms.Timer _heartbeat =
        // The first tick comes quickly; after it the timer settles to 45 s.
        new() { Interval = 5_000 };

    /// <summary>
    /// Matches by ordinal prefix, so "authLogin", "sessionsRevoke" and any command beginning with
    /// "sync" all count. Commands with a "sync" prefix have no case of their own in HandleAsync and
    /// reach the cloud bridge through the default branch.
    /// </summary>
    public static bool Handles(string cmd)
        => cmd is not null && (cmd.StartsWith("auth", StringComparison.Ordinal)
            || cmd.StartsWith("sessions", StringComparison.Ordinal)
            || cmd.StartsWith("sync", StringComparison.Ordinal));

    /// <summary>Periodically pings the API with the stored session so the server sees the
    /// computer as online. Ticks without a stored session do nothing.</summary>
    public void StartHeartbeat()
    {
        // WinForms timer ticks run on the UI thread, so the handler's awaits resume there.
        _heartbeat.Tick += async (_, _) =>
        {
            // After the first 5-second tick, every later ping waits 45 seconds.
            _heartbeat.Interval = 45_000;
            if (TokenStore.Load() is null) return;
            // SendAsync may renew the access token first. A refused renewal raises SessionEnded
            // before the exception reaches this point, so swallowing ApiException (network
            // failures included, with status 0) loses nothing.
            try { await _api.SendAsync(HttpMethod.Get, "me", null); }
            catch (ApiException) { }
            catch (Exception ex) { Storage.LogError(ex); }
        };
        _heartbeat.Start();
    }

    /// <summary>Dispatch for every command the shell does not handle itself.</summary>
    public async Task<object?> HandleAsync(string cmd, IDictionary<string, object?> args)
    {
        try
        {
            switch (cmd)
            {
                case "authStatus": return Status();
                case "authSkip":
                    // Skipping sign-in drops any half-finished registration or login, so a later
                    // verify answers needsLogin.
                    ForgetPending();
                    _config.WelcomeSeen = true;
                    SaveConfig();
                    return Status();
                case "authRegister": return await RegisterAsync(args);
                case "authVerify": return await VerifyAsync(Text(args, "email"), Text(args, "code"), "auth/verify-email");
                case "authVerifyDevice": return await VerifyAsync(Text(args, "email"), Text(args, "code"), "auth/verify-device");
                case "authResend":
                    var resend = (IDictionary<string, object?>)(await _api.PostAsync(
                        "auth/resend-code", new { email = Text(args, "email"), purpose = Text(args, "purpose") }))!;
                    // A resend restarts the ten-minute window that VerifyAsync allows for the
                    // remembered credentials.
                    _pendingSinceUtc = DateTime.UtcNow;
                    return new Dictionary<string, object?> { ["resendAfterSeconds"] = resend["resendAfterSeconds"] };
                case "authLogin": return await LoginAsync(args);
                case "authForgot":
                    await _api.PostAsync("auth/forgot-password", new { email = Text(args, "email") });
                    return Ok();
                case "authReset":
                    await _api.PostAsync("auth/reset-password",
                        new { email = Text(args, "email"), code = Text(args, "code"), newPassword = Text(args, "newPassword") });
                    return Ok();
                case "authLogout": return await LogoutAsync();
                case "sessionsList":
                    return await _api.SendAsync(HttpMethod.Get, "sessions");
                case "sessionsRevoke":
                    // An id that is not a GUID never reaches the server. It is reported as
                    // not_found, and the catch below turns that into the same user message a
                    // missing session would get. The "D" format puts only the canonical hyphenated
                    // GUID into the path.
                    if (!Guid.TryParse(Text(args, "id"), out var sessionId)) throw new ApiException(404, "not_found", null);
                    await _api.SendAsync(HttpMethod.Delete, "sessions/" + sessionId.ToString("D"));
                    return Ok();
                default:
                    return await _cloud.HandleAsync(cmd, args);
            }
        }
        catch (ApiException ex)
        {
            // Every ApiException from the cases above or from the cloud bridge reaches the shell
            // as an AccountException. For account_locked the message rounds retryAfterSeconds up
            // to whole minutes, with 900 when the field is absent: 900 gives 15, 61 gives 2, and 0
            // gives at least 1.
            throw new AccountException(ArabicMessage(ex), ex.Code, ex.Body);
        }
    }

    private async Task<object?> RegisterAsync(IDictionary<string, object?> args)
    {
        var email = Text(args, "email");
        var password = Text(args, "password");
        var response = (IDictionary<string, object?>)(await _api.PostAsync("auth/register",
            new { email, password, shopName = Text(args, "shopName"), displayName = Text(args, "displayName") }))!;
        // The credentials are kept only after the server accepts the registration, ready for the
        // email-code step.
        Remember(email, password);
        return new Dictionary<string, object?> { ["ok"] = true, ["resendAfterSeconds"] = response["resendAfterSeconds"] };
    }

    private async Task<object?> LoginAsync(IDictionary<string, object?> args)
    {
        var email = Text(args, "email");
        var password = Text(args, "password");
        try
        {
            var response = await _api.PostAsync("auth/login", Device(new Dictionary<string, object?> { ["email"] = email, ["password"] = password }));
            SignedIn((IDictionary<string, object?>)response!);
            return Status();
        }
        catch (ApiException ex) when (ex.Code is "email_not_verified" or "new_device_code_required")
        {
            // These two codes are expected steps, not errors. The credentials are remembered and
            // the shell is told which code screen to show, for example { signedIn: false,
            // needsDeviceCode: true }.
            Remember(email, password);
            var key = ex.Code == "email_not_verified" ? "needsVerification" : "needsDeviceCode";
            return new Dictionary<string, object?> { ["signedIn"] = false, [key] = true };
        }
    }

    private async Task<object?> VerifyAsync(string? email, string code, string path)
    {
        // The password is dropped if it is more than ten minutes old. For example, a code entered
        // eleven minutes after Remember or the last resend gets needsLogin, and the user has to
        // log in again.
        if (DateTime.UtcNow - _pendingSinceUtc > TimeSpan.FromMinutes(10)) ForgetPending();
        // The email typed on the code screen must match the remembered one after trimming and
        // ignoring case. Otherwise the stored password is not sent for a different account.
        if (_pendingPassword is null
            || !string.Equals(email?.Trim(), _pendingEmail, StringComparison.OrdinalIgnoreCase))
        {
            return new Dictionary<string, object?> { ["signedIn"] = false, ["needsLogin"] = true };
        }
        // The verify endpoints take the password with the code and device fields and answer with
        // the same token pair as a login.
        var response = await _api.PostAsync(path,
            Device(new Dictionary<string, object?> { ["email"] = email, ["password"] = _pendingPassword, ["code"] = code }));
        SignedIn((IDictionary<string, object?>)response!);
        return Status();
    }

    /// <summary>
    /// A failed server call is ignored, including the 401 thrown when no session is stored. If the
    /// refresh is refused, SessionEnded first sets the flag to true, and the line that clears it
    /// afterwards restores the plain "local" mode.
    /// </summary>
    private async Task<object?> LogoutAsync()
    {
        try { await _api.SendAsync(HttpMethod.Post, "auth/logout"); }
        catch (ApiException) { /* clearing local credentials matters more */ }
        _api.Forget();
        ForgetPending();
        _config.SessionEnded = false;
        SaveConfig();
        return Status();
    }

    /// <summary>
    /// Token storage comes first; only then are the pending password dropped and the flags saved.
    /// If Accept throws on a malformed response, no flag changes.
    /// </summary>
    private void SignedIn(IDictionary<string, object?> tokens)
    {
        _api.Accept(tokens);
        ForgetPending();
        _config.SessionEnded = false;
        _config.WelcomeSeen = true;
        SaveConfig();
    }

    private void Remember(string? email, string password)
    {
        _pendingEmail = email?.Trim(); _pendingPassword = password; _pendingSinceUtc = DateTime.UtcNow;
    }
    /// <summary>
    /// Only the email and password are cleared. The timestamp stays, so a later Remember sets a new
    /// one.
    /// </summary>
    private void ForgetPending() => _pendingEmail = _pendingPassword = null;

    private Dictionary<string, object?> Device(Dictionary<string, object?> body)
    {
        var version = System.Windows.Forms.Application.ProductVersion;
        body["deviceId"] = _config.DeviceId;
        body["deviceName"] = Environment.MachineName;
        body["appVersion"] = version.Length > 20 ? version[..20] : version;
        return body;
    }

    /// <summary>
    /// The mode is "signedIn" when a session is stored, "signedOut" after the server ended one, and
    /// "local" otherwise (never signed in, or logged out by the user).
    /// </summary>
    private Dictionary<string, object?> Status()
    {
        var session = TokenStore.Load();
        return new Dictionary<string, object?>
        {
            ["signedIn"] = session is not null,
            ["email"] = session?.UserEmail,
            ["displayName"] = session?.DisplayName,
            ["workspaceName"] = session?.WorkspaceName,
            ["workspaceId"] = session?.WorkspaceId,
            ["mode"] = session is not null ? "signedIn" : _config.SessionEnded ? "signedOut" : "local",
            ["welcomeSeen"] = _config.WelcomeSeen,
        };
    }

    private static Dictionary<string, object?> Ok() => new() { ["ok"] = true };
    /// <summary>
    /// A missing or null argument becomes an empty string, and other values go through
    /// Convert.ToString, so callers never get null.
    /// </summary>
    private static string Text(IDictionary<string, object?> args, string key)
        => args.TryGetValue(key, out var v) && v is not null ? Convert.ToString(v)! : "";

    // ---------------------------------------------------------------------------------
    // Server error codes → Arabic messages for the user.

    private static string ArabicMessage(ApiException ex) => ex.Code switch
    {
        "validation_failed" => "يُرجى مراجعة الحقول المظللة.",
        "invalid_credentials" => "البريد الإلكتروني أو كلمة المرور غير صحيحة.",
        "email_not_verified" => "يُرجى تأكيد بريدك الإلكتروني؛ أرسلنا لك رمز تحقق جديدًا.",
        "code_expired" => "انتهت صلاحية الرمز. اطلب رمزًا جديدًا.",
        "code_invalid" => ex.Body.TryGetValue("attemptsRemaining", out var left)
            ? "رمز التحقق غير صحيح. المحاولات المتبقية: " + left
            : "رمز التحقق غير صحيح أو انتهت صلاحيته. تحقق منه أو اطلب رمزًا جديدًا.",
        "code_attempts_exceeded" => "تجاوزت عدد المحاولات. اطلب رمزًا جديدًا.",
        "account_locked" => "تم إيقاف الحساب مؤقتًا بسبب محاولات متكررة. حاول بعد "
            + Math.Max(1, (Convert.ToInt32(ex.Body.TryGetValue("retryAfterSeconds", out var s) ? s : 900) + 59) / 60) + " دقيقة.",
        "session_revoked" or "unauthorized" or "refresh_invalid" or "refresh_reused" => "انتهت الجلسة. يُرجى تسجيل الدخول مرة أخرى.",
        "client_not_allowed" => "هذه النسخة من التطبيق غير مصرح لها بالاتصال بالخادم. يُرجى استخدام النسخة الرسمية.",
        "rate_limited" => "طلبات كثيرة خلال وقت قصير. حاول بعد قليل.",
        "file_too_large" => "حجم الملف أكبر من الحد المسموح (32 ميغابايت).",
        "not_found" => "العنصر المطلوب غير موجود.",
        "network" => "تعذّر الاتصال بالخادم. سيستمر العمل محليًا وتتم المزامنة لاحقًا.",
        _ => "حدث خطأ في الخادم. حاول لاحقًا.",
    };
    /// <summary>
    /// Exactly one trailing slash is forced. An address is accepted only if it is absolute and uses
    /// https, or uses http on a loopback host. Anything else, including a null or empty value, is
    /// logged and replaced by the default.
    /// </summary>
    private static Uri BaseAddress(string configured)
    {
        if (Uri.TryCreate((configured ?? "").TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps ||
                (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            return uri;
        }
        Storage.LogText("config.json: apiBaseUrl is not a valid https address; using the default.");
        return new Uri(DefaultApiBaseUrl);
    }

    private Config LoadConfig()
    {
        var config = new Config();
        try
        {
            if (File.Exists(ConfigFile))
            {
                // A file holding the JSON literal null deserializes to null, so the defaults are
                // kept.
                config = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(ConfigFile, Encoding.UTF8)) ?? config;
            }
        }
        catch (Exception ex)
        {
            Storage.LogError(ex);
            // The unreadable file is copied aside before anything else, because the device-id step
            // below overwrites config.json with defaults.
            try { File.Copy(ConfigFile, ConfigFile + ".bad", overwrite: true); }
            catch (Exception e) { Storage.LogError(e); }
        }
        // A device id is generated only when none is stored: 32 hex digits in the "N" format. It
        // is written at once so the same id is sent at every later login.
        if (string.IsNullOrEmpty(config.DeviceId))
        {
            config.DeviceId = Guid.NewGuid().ToString("N");
            Write(config);
        }
        return config;
    }

    private void SaveConfig() => Write(_config);
    /// <summary>
    /// A failed write is only logged. The in-memory settings still hold for this run but are not
    /// kept for the next one.
    /// </summary>
    private static void Write(Config config)
    {
        try
        {
            Directory.CreateDirectory(Storage.DataDir);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(ConfigFile, new JavaScriptSerializer().Serialize(config), new UTF8Encoding(false));
        }
        catch (Exception ex) { Storage.LogError(ex); }
    }
}
