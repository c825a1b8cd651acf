/*
 * The local data folder: the page's database file, its time-stamped backups and the log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TunerCRMApp;

internal static class Storage
{
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TunerCRM");
    public static readonly string DataFile = Path.Combine(DataDir, "data.json");
    public static readonly string BackupDir = Path.Combine(DataDir, "backups");
    private static readonly string LogFile = Path.Combine(DataDir, "app.log");
    private static readonly object LogGate = new();

    /// <summary>The data file's text, or null when none has been saved yet.</summary>
    public static string? Load() => File.Exists(DataFile) ? File.ReadAllText(DataFile, Encoding.UTF8) : null;

    public static void Save(string? json)
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(DataFile, json, new UTF8Encoding(false));
    }

    /// <summary>Copies the data file into BackupDir under a time-stamped name and returns that
    /// name; null when there is no data file.</summary>
    public static string? Snapshot()
    {
        if (!File.Exists(DataFile)) return null;
        Directory.CreateDirectory(BackupDir);
        string name = "data-" + Stamp() + ".json";
        File.Copy(DataFile, Path.Combine(BackupDir, name));
        return name;
    }

    /// <summary>Moves an unreadable data file aside so the page can start afresh, and returns
    /// where it went; null when there is no data file.</summary>
    public static string? Quarantine()
    {
        if (!File.Exists(DataFile)) return null;
        string target = Path.Combine(DataDir, "data-corrupt-" + Stamp() + ".json");
        File.Move(DataFile, target);
        return target;
    }

    /// <summary>Backup names, newest first; the time stamp in each name sorts them.</summary>
    public static string[] ListBackups()
        => Directory.Exists(BackupDir)
            ? Directory.GetFiles(BackupDir, "*.json").Select(Path.GetFileName).OrderByDescending(n => n, StringComparer.Ordinal).ToArray()
            : new string[0];

    /// <summary>One backup's text; only a bare file name inside BackupDir is taken.</summary>
    public static string ReadBackup(string? name)
    {
        if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name == "..")
            throw new ArgumentException("Invalid backup name: " + name);
        return File.ReadAllText(Path.Combine(BackupDir, name), Encoding.UTF8);
    }

    /// <summary>Appends one time-stamped line to the log; a failed write is dropped.</summary>
    public static void LogText(string text)
    {
        try
        {
            lock (LogGate)
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public static void LogError(Exception ex) => LogText("[ERROR] " + ex);

    private static string Stamp() => DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
}
