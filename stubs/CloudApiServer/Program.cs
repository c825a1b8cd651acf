/*
 * STAND-IN for the program's cloud API, which cannot be had here. A small HttpListener server on
 * 127.0.0.1 with the routes the desktop client calls, state in memory only. E-mail is replaced by
 * this console: every code that would be mailed is printed as a line "code <email> <purpose> <code>".
 * Usage: CloudApiServer.exe PORT [ACCESS_TOKEN_SECONDS]; point the program at it through
 * config.json in its data folder: {"ApiBaseUrl":"http://127.0.0.1:PORT/api/v1/"}.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TunerCRMApp;

internal static class Program
{
    private const int MaxFileBytes = 32 * 1024 * 1024;
    private const int CodeAttempts = 5;
    private static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue };
    private static readonly Random Random = new();
    private static readonly Dictionary<string, User> Users = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<Guid, Session> Sessions = new();
    private static readonly Dictionary<string, Blob> Files = new();
    private static TimeSpan _accessLifetime = TimeSpan.FromMinutes(15);

    private sealed class User
    {
        public string Email = "", Password = "", DisplayName = "", WorkspaceId = Guid.NewGuid().ToString("D"), WorkspaceName = "";
        public bool Verified;
        public readonly HashSet<string> Devices = new();
        public Code? Code;
        public readonly List<Dictionary<string, object?>> Changes = new();
        public readonly Dictionary<string, int> Invoices = new();
    }

    private sealed class Code { public string Value = ""; public DateTime ExpiresUtc; public int AttemptsLeft = CodeAttempts; }

    private sealed class Session
    {
        public Guid Id = Guid.NewGuid();
        public User User = null!;
        public string DeviceName = "", AccessToken = "", RefreshToken = "";
        public DateTime CreatedUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow, AccessExpiresUtc, RefreshExpiresUtc;
        public bool Revoked;
    }

    private sealed class Blob { public string Name = "", Sha256 = ""; public byte[] Bytes = new byte[0]; }

    /// <summary>An error answer: HTTP status plus the JSON body { code, ... }.</summary>
    private sealed class Failure : Exception
    {
        public Failure(int status, string code, object? extra = null) : base(code) { Status = status; Body = new Dictionary<string, object?> { ["code"] = code }; if (extra != null) foreach (var p in extra.GetType().GetProperties()) Body[p.Name] = p.GetValue(extra); }
        public int Status { get; }
        public Dictionary<string, object?> Body { get; }
    }

    private static void Main(string[] args)
    {
        int port = int.Parse(args[0], CultureInfo.InvariantCulture);
        if (args.Length > 1) _accessLifetime = TimeSpan.FromSeconds(int.Parse(args[1], CultureInfo.InvariantCulture));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/v1/");
        listener.Start();
        Console.WriteLine("listening http://127.0.0.1:" + port + "/api/v1/");
        while (true)
        {
            var context = listener.GetContext();
            int status = 200;
            object? answer;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var request = body.Length > 0 ? Json.DeserializeObject(body) as Dictionary<string, object?> : null;
                string path = context.Request.Url!.AbsolutePath.Substring("/api/v1/".Length);
                answer = Route(context.Request.HttpMethod, path, context.Request, request ?? new Dictionary<string, object?>());
            }
            catch (Failure f) { status = f.Status; answer = f.Body; }
            catch (ArgumentException) { status = 400; answer = new Dictionary<string, object?> { ["code"] = "validation_failed" }; }
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery + " " + status);
        }
    }

    private static object? Route(string method, string path, HttpListenerRequest http, Dictionary<string, object?> body)
    {
        string[] parts = path.Split('/');
        switch (method + " " + path)
        {
            case "POST auth/register": return Register(body);
            case "POST auth/verify-email": return Verify(body, mustBeVerified: false);
            case "POST auth/verify-device": return Verify(body, mustBeVerified: true);
            case "POST auth/login": return Login(body);
            case "POST auth/resend-code":
                if (Users.TryGetValue(Text(body, "email"), out var resendUser)) SendCode(resendUser, Text(body, "purpose"));
                return new { resendAfterSeconds = 60 };
            case "POST auth/forgot-password":
                if (Users.TryGetValue(Text(body, "email"), out var forgotUser)) SendCode(forgotUser, "reset-password");
                return new { ok = true };
            case "POST auth/reset-password":
            {
                if (Text(body, "newPassword").Length < 8) throw new Failure(400, "validation_failed", new { fields = new[] { "newPassword" } });
                if (!Users.TryGetValue(Text(body, "email"), out var user)) throw new Failure(400, "code_invalid");
                CheckCode(user, Text(body, "code"));
                user.Password = Text(body, "newPassword");
                return new { ok = true };
            }
            case "POST auth/refresh":
            {
                var session = Sessions.Values.FirstOrDefault(s => s.RefreshToken == Text(body, "refreshToken"));
                if (session == null || session.RefreshExpiresUtc < DateTime.UtcNow) throw new Failure(401, "refresh_invalid");
                if (session.Revoked) throw new Failure(401, "session_revoked");
                return Tokens(session);
            }
            case "POST auth/logout": Authorize(http).Revoked = true; return new { ok = true };
            case "GET me":
            {
                var user = Authorize(http).User;
                return new { email = user.Email, displayName = user.DisplayName, workspace = new { id = user.WorkspaceId, name = user.WorkspaceName } };
            }
            case "GET sessions":
            {
                var current = Authorize(http);
                return Sessions.Values.Where(s => s.User == current.User && !s.Revoked).Select(s => new
                {
                    id = s.Id.ToString("D"), deviceName = s.DeviceName, current = s == current,
                    createdAt = Iso(s.CreatedUtc), lastSeenAt = Iso(s.LastSeenUtc)
                }).ToArray();
            }
            case "POST sync/push":
            {
                var user = Authorize(http).User;
                if (!(body.TryGetValue("changes", out var changes) && changes is object[] list)) throw new Failure(400, "validation_failed", new { fields = new[] { "changes" } });
                foreach (var change in list)
                    user.Changes.Add(new Dictionary<string, object?> { ["cursor"] = Cursor(user.Changes.Count + 1), ["change"] = change });
                return new { cursor = Cursor(user.Changes.Count) };
            }
            case "POST sync/bootstrap":
            {
                var user = Authorize(http).User;
                return new { changes = user.Changes, cursor = Cursor(user.Changes.Count) };
            }
            case "GET sync/pull":
            {
                var user = Authorize(http).User;
                string since = http.QueryString["since"] ?? "";
                long after = since.Length == 0 ? 0 : long.Parse(since, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                int limit = int.Parse(http.QueryString["limit"] ?? "100", CultureInfo.InvariantCulture);
                var page = user.Changes.Skip((int)Math.Min(after, user.Changes.Count)).Take(limit).ToList();
                return new { changes = page, cursor = page.Count > 0 ? (string)page[page.Count - 1]["cursor"]! : Cursor(after) };
            }
            case "POST files":
            {
                Authorize(http);
                byte[] bytes = Convert.FromBase64String(Text(body, "contentBase64"));
                if (bytes.Length > MaxFileBytes) throw new Failure(413, "file_too_large");
                string hash = Sha256(bytes);
                if (hash != Text(body, "sha256") || bytes.LongLength.ToString(CultureInfo.InvariantCulture) != Text(body, "sizeBytes"))
                    throw new Failure(400, "validation_failed", new { fields = new[] { "sha256", "sizeBytes" } });
                string id = Guid.NewGuid().ToString("D");
                Files[id] = new Blob { Name = Text(body, "name"), Sha256 = hash, Bytes = bytes };
                return new { blobId = id };
            }
        }
        if (method == "DELETE" && parts.Length == 2 && parts[0] == "sessions")
        {
            var current = Authorize(http);
            var target = Sessions.Values.FirstOrDefault(s => s.Id.ToString("D") == parts[1] && s.User == current.User && !s.Revoked) ?? throw new Failure(404, "not_found");
            target.Revoked = true;
            return new { ok = true };
        }
        if (method == "POST" && parts.Length == 3 && parts[0] == "jobs" && parts[2] == "issue-invoice")
        {
            var user = Authorize(http).User;
            if (!user.Invoices.TryGetValue(parts[1], out int number)) user.Invoices[parts[1]] = number = user.Invoices.Count + 1;
            return new { jobId = parts[1], invoiceNumber = number };
        }
        if (method == "GET" && parts.Length == 2 && parts[0] == "files")
        {
            Authorize(http);
            if (!Files.TryGetValue(parts[1], out var blob)) throw new Failure(404, "not_found");
            return new { name = blob.Name, sha256 = blob.Sha256, contentBase64 = Convert.ToBase64String(blob.Bytes) };
        }
        throw new Failure(404, "not_found");
    }

    private static object Register(Dictionary<string, object?> body)
    {
        string email = Text(body, "email").Trim();
        var bad = new List<string>();
        if (!email.Contains("@") || Users.ContainsKey(email)) bad.Add("email");
        if (Text(body, "password").Length < 8) bad.Add("password");
        if (Text(body, "shopName").Trim().Length == 0) bad.Add("shopName");
        if (bad.Count > 0) throw new Failure(400, "validation_failed", new { fields = bad });
        var user = new User { Email = email, Password = Text(body, "password"), WorkspaceName = Text(body, "shopName").Trim(), DisplayName = Text(body, "displayName") };
        Users[email] = user;
        SendCode(user, "verify-email");
        return new { resendAfterSeconds = 60 };
    }

    private static object Login(Dictionary<string, object?> body)
    {
        var user = Credentials(body);
        if (!user.Verified) { SendCode(user, "verify-email"); throw new Failure(403, "email_not_verified"); }
        if (!user.Devices.Contains(Text(body, "deviceId"))) { SendCode(user, "new-device"); throw new Failure(403, "new_device_code_required"); }
        return Tokens(new Session { User = user, DeviceName = Text(body, "deviceName") });
    }

    /// <summary>verify-email and verify-device: credentials plus the mailed code sign the device in.</summary>
    private static object Verify(Dictionary<string, object?> body, bool mustBeVerified)
    {
        var user = Credentials(body);
        if (mustBeVerified && !user.Verified) throw new Failure(403, "email_not_verified");
        CheckCode(user, Text(body, "code"));
        user.Verified = true;
        user.Devices.Add(Text(body, "deviceId"));
        return Tokens(new Session { User = user, DeviceName = Text(body, "deviceName") });
    }

    private static User Credentials(Dictionary<string, object?> body)
        => Users.TryGetValue(Text(body, "email").Trim(), out var user) && user.Password == Text(body, "password")
            ? user : throw new Failure(401, "invalid_credentials");

    private static void SendCode(User user, string purpose)
    {
        user.Code = new Code { Value = Random.Next(0, 1_000_000).ToString("D6"), ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
        Console.WriteLine("code " + user.Email + " " + purpose + " " + user.Code.Value);
    }

    /// <summary>A code works once; a wrong one spends an attempt, and the last attempt spends the code.</summary>
    private static void CheckCode(User user, string code)
    {
        var pending = user.Code;
        if (pending == null || pending.ExpiresUtc < DateTime.UtcNow) throw new Failure(400, "code_expired");
        if (pending.Value != code)
        {
            if (--pending.AttemptsLeft == 0) user.Code = null;
            throw new Failure(400, "code_invalid", new { attemptsRemaining = pending.AttemptsLeft });
        }
        user.Code = null;
    }

    /// <summary>Issues a new token pair; the refresh token it replaces stops working.</summary>
    private static object Tokens(Session session)
    {
        Sessions[session.Id] = session;
        session.AccessToken = NewToken();
        session.RefreshToken = NewToken();
        session.AccessExpiresUtc = DateTime.UtcNow + _accessLifetime;
        session.RefreshExpiresUtc = DateTime.UtcNow.AddDays(30);
        var user = session.User;
        return new
        {
            accessToken = session.AccessToken, accessTokenExpiresAt = Iso(session.AccessExpiresUtc),
            refreshToken = session.RefreshToken, refreshTokenExpiresAt = Iso(session.RefreshExpiresUtc),
            user = new { email = user.Email, displayName = user.DisplayName },
            workspace = new { id = user.WorkspaceId, name = user.WorkspaceName }
        };
    }

    private static Session Authorize(HttpListenerRequest http)
    {
        string header = http.Headers["Authorization"] ?? "";
        var session = header.StartsWith("Bearer ", StringComparison.Ordinal)
            ? Sessions.Values.FirstOrDefault(s => s.AccessToken == header.Substring(7)) : null;
        if (session == null) throw new Failure(401, "unauthorized");
        if (session.Revoked) throw new Failure(401, "session_revoked");
        if (session.AccessExpiresUtc < DateTime.UtcNow) throw new Failure(401, "unauthorized");
        session.LastSeenUtc = DateTime.UtcNow;
        return session;
    }

    private static string Text(Dictionary<string, object?> body, string key)
        => body.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture)! : "";

    private static string Cursor(long n) => n.ToString("X16", CultureInfo.InvariantCulture);

    private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static string NewToken()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static string Sha256(byte[] bytes)
    {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}
