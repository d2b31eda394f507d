/*
 * Resolves per-user folders under the local application data directory and keeps a size-rotated
 * UTF-8 log there or in a configured folder. AppLog holds its path, size limit and kept-file count
 * in static fields, and until Initialize sets the path, Write drops every message. Each message is
 * sanitized first. Rotation and the append then run under one lock, and any exception they throw
 * is caught and dropped.
 */
using System.IO;
using System.Text;

namespace Braverio.Infrastructure;

public static class AppDataPaths
{
    /// <summary>
    /// Root itself is not created here; each read of Data, Settings or Logs creates that folder if
    /// it is missing.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio");
    public static string Data => Ensure(Path.Combine(Root, "Data"));
    public static string Settings => Ensure(Path.Combine(Root, "Settings"));
    public static string Logs => Ensure(Path.Combine(Root, "Logs"));
    private static string Ensure(string path) { Directory.CreateDirectory(path); return path; }
}

public static class AppLog
{
    private static readonly object Sync = new();
    private static string? path;
    private static long maxBytes = 5 * 1024 * 1024;
    private static int retainedFiles = 5;
    public static void Initialize(BraverioConfiguration? configuration)
    {
        var directory = configuration?.Paths?.LogDirectory;
        if (string.IsNullOrWhiteSpace(directory)) directory = AppDataPaths.Logs;
        Directory.CreateDirectory(directory);
        path = Path.Combine(directory, "braverio.log");
        // A missing size means 5 MB, and values below 1 become 1. A setting of 5 gives 5,242,880
        // bytes, computed in long so large settings do not overflow int.
        maxBytes = Math.Max(1, configuration?.Logging?.MaxFileSizeMb ?? 5) * 1024L * 1024L;
        // Kept between 2 and 20 so rotation always keeps at least braverio.log.1.
        retainedFiles = Math.Clamp(configuration?.Logging?.RetainedFiles ?? 5, 2, 20);
        Information("Logging initialized");
    }
    public static void Information(string message) => Write("INF", message, null);
    public static void Warning(string message, Exception? error = null) => Write("WRN", message, error);
    public static void Error(string message, Exception? error = null) => Write("ERR", message, error);
    private static void Write(string level,string message, Exception? error)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {Sanitize(message)}{(error is null ? "" : Environment.NewLine + Sanitize(error.ToString()))}{Environment.NewLine}";
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Sync)
        {
            // The new line's bytes are counted first so rotation can run before braverio.log would
            // pass maxBytes. The append writes no byte order mark.
            try { RotateIfNeeded(Encoding.UTF8.GetByteCount(line)); File.AppendAllText(path, line, new UTF8Encoding(false)); }
            catch { }
        }
    }
    private static void RotateIfNeeded(int incomingBytes)
    {
        if (!File.Exists(path) || new FileInfo(path!).Length + incomingBytes <= maxBytes) return;
        // With retainedFiles 5, .3 goes to .4, .2 to .3 and .1 to .2, then braverio.log goes to
        // .1; the old .4 is deleted.
        for (var index = retainedFiles - 1; index >= 1; index--)
        {
            var source = index == 1 ? path! : path! + "." + (index - 1);
            var destination = path! + "." + index;
            if (File.Exists(destination)) File.Delete(destination);
            if (File.Exists(source)) File.Move(source, destination);
        }
    }

    private static string Sanitize(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var result = value;
        // Each marker is matched case-insensitively. The text up to the first ':' or '=' after it
        // is kept, and what follows up to CR, LF, comma or semicolon is masked, so "API
        // Token=abc;x" becomes "API Token= ********;x".
        foreach (var marker in new[] { "BRAVERIO_RESTAPP_TOKEN", "API Token", "token" })
        {
            var index = result.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0) continue;
            var start = result.IndexOfAny(new[] { ':', '=' }, index + marker.Length);
            if (start < 0) continue;
            var end = result.IndexOfAny(new[] { '\r', '\n', ',', ';' }, start + 1);
            if (end < 0) end = result.Length;
            result = result[..(start + 1)] + " ********" + result[end..];
        }
        return result;
    }
}
