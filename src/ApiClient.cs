/*
 * Performs every HTTP exchange with the cloud API and turns each failure into an ApiException that
 * carries a status and a code. Anonymous calls go out once without a token. Authenticated calls
 * first get a token from CurrentTokenAsync, which renews it through the stored refresh token
 * inside a one-slot semaphore, and they retry once if the server rejects it. Each response with a
 * token pair must pass through Accept, which saves the session and keeps the access token in
 * memory only. A refused renewal clears the stored session and raises SessionEnded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TunerCRMApp;

/// <summary>A failed call against the cloud API. <see cref="Status"/> is the HTTP status
/// (0 for a network failure); <see cref="Code"/> is the server's code; <see cref="Body"/>
/// carries the full error object.</summary>
internal sealed class ApiException : Exception
{
    public ApiException(int status, string code, IDictionary<string, object?>? body = null) : base(code)
    {
        Status = status;
        Code = code;
        Body = body ?? new Dictionary<string, object?>();
    }

    public int Status { get; }
    public string Code { get; }
    public IDictionary<string, object?> Body { get; }
}

/// <summary>
/// Client for the cloud API: JSON exchanges, bearer access tokens kept in memory only, and one
/// refresh renewal shared by every caller. The refresh token is read from the token store at
/// the moment it is needed.
/// </summary>
internal sealed class ApiClient
{
    private readonly HttpClient _http;
    /// <summary>
    /// The serializer's default length limit is lifted so that large responses can still be parsed.
    /// </summary>
    private readonly JavaScriptSerializer _json = new() { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// A one-slot gate, so concurrent callers wait for a single renewal instead of each spending
    /// the rotating refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// These live only in memory. After a restart the first authenticated call renews from the
    /// stored refresh token.
    /// </summary>
    private string? _accessToken;
    private DateTime _accessExpiresUtc;

    /// <summary>Raised with the server's code when renewal is refused; the stored session has
    /// already been cleared.</summary>
    public event Action<string>? SessionEnded;

    public ApiClient(Uri baseAddress)
    {
        // The API answers in place; a redirect on an authenticated request is unexpected
        // and silently re-posting a token elsewhere is never correct.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = baseAddress,
            // Each request carries its own time limit; don't inherit the
            // stock 100-second HttpClient cap.
            Timeout = TimeSpan.FromMinutes(10),
        };
        // X-Client goes on every request. X-App-Key is added only when the embedded resource holds
        // a non-empty value.
        _http.DefaultRequestHeaders.Add("X-Client", "TunerCRM-Desktop/" + Application.ProductVersion);
        var appKey = ReadAppKey();
        if (appKey.Length > 0) _http.DefaultRequestHeaders.Add("X-App-Key", appKey);
    }

    /// <summary>Client application key from the embedded resource; empty when it is absent.</summary>
    private static string ReadAppKey()
    {
        using var stream = typeof(ApiClient).Assembly.GetManifestResourceStream("client.key");
        if (stream is null) return "";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd().Trim();
    }

    /// <summary>Anonymous call (login, register, verify …): no token is attached and no renewal
    /// is attempted, so a 401 surfaces unchanged.</summary>
    public Task<object?> PostAsync(string path, object? body) => SendOnceAsync(HttpMethod.Post, path, body, null);

    /// <summary>Authenticated call with one transparent renewal-and-retry when the access token
    /// is rejected.</summary>
    public Task<object?> SendAsync(HttpMethod method, string path, object? body = null)
        => AuthorizedAsync(token => SendOnceAsync(method, path, body, token));

    /// <summary>Authenticated exchange that returns the raw response text.</summary>
    public Task<string> SendRawAsync(HttpMethod method, string path, string json, TimeSpan timeout)
        => AuthorizedAsync(token => ExchangeAsync(method, path, json, token, timeout));

    /// <summary>
    /// The first token is fetched outside the try, so a missing session or a refused renewal goes
    /// straight to the caller. Only the status 401 codes "unauthorized" and "session_revoked" lead
    /// to one more renewal and one retry. Passing the rejected token makes sure CurrentTokenAsync
    /// does not hand it back. A second failure propagates.
    /// </summary>
    private async Task<T> AuthorizedAsync<T>(Func<string, Task<T>> call)
    {
        var token = await CurrentTokenAsync(null).ConfigureAwait(false);
        try
        {
            return await call(token).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.Status == 401 && ex.Code is "unauthorized" or "session_revoked")
        {
            // Only a token rejection is recoverable; other 401 codes reach the caller unchanged.
            token = await CurrentTokenAsync(token).ConfigureAwait(false);
            return await call(token).ConfigureAwait(false);
        }
    }

    /// <summary>Stores the token pair returned by login/verify/refresh. The refresh token rotates
    /// on every renewal, so this must be called with each authentication response.</summary>
    public void Accept(IDictionary<string, object?> tokens)
    {
        // Each listed key must be present with the expected type; a missing key or a wrong type
        // throws before anything is stored.
        var user = (IDictionary<string, object?>)tokens["user"]!;
        var workspace = (IDictionary<string, object?>)tokens["workspace"]!;
        // The session is saved to the token store before the access token is set in memory.
        TokenStore.Save(new StoredSession
        {
            RefreshToken = (string)tokens["refreshToken"]!,
            RefreshTokenExpiresAt = (string)tokens["refreshTokenExpiresAt"]!,
            UserEmail = (string)user["email"]!,
            DisplayName = (string)user["displayName"]!,
            WorkspaceId = (string)workspace["id"]!,
            WorkspaceName = (string)workspace["name"]!,
        });
        _accessToken = (string)tokens["accessToken"]!;
        // Parsed with the invariant culture, and any offset in the string is converted to UTC so
        // it compares correctly with DateTime.UtcNow.
        _accessExpiresUtc = DateTimeOffset.Parse((string)tokens["accessTokenExpiresAt"]!, CultureInfo.InvariantCulture).UtcDateTime;
    }

    public void Forget()
    {
        // A null token forces the next authenticated call to renew, which then fails because the
        // store is empty. The old expiry time is left as it is but is never read without a token.
        _accessToken = null;
        TokenStore.Clear();
    }

    /// <summary>Returns an access token good for at least the next minute, renewing when it is
    /// within 60 s of expiry. Only one renewal runs at a time; successors reuse its result.
    /// When the refresh token is itself rejected the stored session is forgotten.</summary>
    private async Task<string> CurrentTokenAsync(string? refused)
    {
        await _refreshGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The cached token is reused only if it exists, is not the one just rejected, and has
            // more than a minute left. A token with 30 seconds left is renewed. Callers that
            // waited on the gate find the fresh token here and do not renew again.
            if (_accessToken is not null && _accessToken != refused && _accessExpiresUtc > DateTime.UtcNow.AddMinutes(1))
                return _accessToken;

            var session = TokenStore.Load();
            // With nothing stored, this is reported as a revoked session without raising
            // SessionEnded.
            if (session is null) throw new ApiException(401, "session_revoked");
            try
            {
                // The refresh goes through SendOnceAsync with no bearer token. Going through
                // AuthorizedAsync would wait on this same non-reentrant semaphore and never
                // continue.
                var response = (IDictionary<string, object?>)(await SendOnceAsync(HttpMethod.Post, "auth/refresh", new { refreshToken = session.RefreshToken }, null).ConfigureAwait(false))!;
                Accept(response);
                return _accessToken!;
            }
            catch (ApiException ex) when (ex.Status == 401)
            {
                Forget();
                // Handlers run while the gate is still held, and after the store has been cleared.
                SessionEnded?.Invoke(ex.Code);
                throw;
            }
        }
        finally { _refreshGate.Release(); }
    }

    private async Task<object?> SendOnceAsync(HttpMethod method, string path, object? body, string? token)
    {
        // Standard JSON calls get 30 seconds each. A null body sends no content.
        var text = await ExchangeAsync(method, path,
            body is null ? null : _json.Serialize(body), token, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        return Parse(text);
    }

    private object? Parse(string text)
    {
        // An empty body or text that is not JSON gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return _json.DeserializeObject(text); }
        catch (ArgumentException) { return null; }
    }

    private async Task<string> ExchangeAsync(HttpMethod method, string path, string? json, string? token, TimeSpan timeout)
    {
        // The path is relative and resolved against the client's BaseAddress.
        using var request = new HttpRequestMessage(method, path);
        // When the limit fires, SendAsync throws TaskCanceledException, which the catch below
        // reports as "network".
        using var limit = new CancellationTokenSource(timeout);
        if (token is not null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        string text;
        try
        {
            using var response = await _http.SendAsync(request, limit.Token).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only 2xx counts as success. Because redirects are not followed, a 3xx falls through
            // to an ApiException.
            if (response.IsSuccessStatusCode) return text;
            var body = Parse(text) as IDictionary<string, object?>;
            var code = body is not null && body.TryGetValue("code", out var c) ? c as string : null;
            var status = (int)response.StatusCode;
            // The server's own code is preferred. If it is missing, 429 becomes rate_limited, 413
            // becomes file_too_large, and any other status becomes server_error; for example, a
            // 502 with an HTML body gives server_error with an empty Body.
            throw new ApiException(status, code ?? (status == 429 ? "rate_limited" : status == 413 ? "file_too_large" : "server_error"), body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 with code "network" marks the case where no HTTP answer arrived. The
            // ApiException thrown above is not matched by this filter and passes through
            // unchanged.
            throw new ApiException(0, "network");
        }
    }
}
