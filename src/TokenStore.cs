/*
 * The signed-in session that survives a restart, kept as a JSON file in the data folder. The access
 * token is never stored; ApiClient renews it from the refresh token.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace TunerCRMApp;

internal sealed class StoredSession
{
    public string RefreshToken { get; set; } = "";
    public string RefreshTokenExpiresAt { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string WorkspaceName { get; set; } = "";
}

internal static class TokenStore
{
    private static readonly string SessionFile = Path.Combine(Storage.DataDir, "session.json");

    /// <summary>The stored session; null when the file is missing or unreadable.</summary>
    public static StoredSession? Load()
    {
        try
        {
            return File.Exists(SessionFile)
                ? new JavaScriptSerializer().Deserialize<StoredSession>(File.ReadAllText(SessionFile, Encoding.UTF8))
                : null;
        }
        catch (Exception ex)
        {
            Storage.LogError(ex);
            return null;
        }
    }

    public static void Save(StoredSession session)
    {
        Directory.CreateDirectory(Storage.DataDir);
        File.WriteAllText(SessionFile, new JavaScriptSerializer().Serialize(session), new UTF8Encoding(false));
    }

    public static void Clear() => File.Delete(SessionFile);
}
