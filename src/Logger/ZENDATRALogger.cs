/*
 * Appends timestamped, level-tagged lines to one plug-in log file under App_Data, and lets callers
 * read or delete that file. Debug and info writes go through only when the instance was built with
 * debug output on, while error writes are never gated. All file access locks on one static object,
 * so every instance in the process serializes its appends, reads and deletes against the others.
 */
using System.Text;
using Newtonsoft.Json;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Logger;

/// <summary>
/// The plug-in's own log file (App_Data/SwissPostShipping.log): messages are written when debug info is on, errors always.
/// </summary>
public class ZENDATRALogger
{
    private static readonly object _fileLock = new();
    private readonly bool _showDebugInfo;

    public ZENDATRALogger(bool showDebugInfo)
    {
        _showDebugInfo = showDebugInfo;
    }

    /// <summary>
    /// A null settings object turns debug output off.
    /// </summary>
    public ZENDATRALogger(SwissPostShippingSettings settings) : this(settings?.showDebugInfo ?? false)
    {
    }

    public static string LogTextBuilder(string message, string method, string className)
        => $"{className}.{method}: {message}";

    public string GetLogFilePath()
    {
        // Uses the nopCommerce file provider when the engine can resolve one. Otherwise it builds
        // the same relative path under the application base directory.
        var fileProvider = EngineContext.Current?.Resolve<INopFileProvider>();
        return fileProvider != null
            ? fileProvider.MapPath("~/App_Data/SwissPostShipping.log")
            : Path.Combine(AppContext.BaseDirectory, "App_Data", "SwissPostShipping.log");
    }

    public Task LogMessageAsync(string message) => WriteAsync("DEBUG", message, null, _showDebugInfo);

    public Task InformationAsync(string message) => WriteAsync("INFO", message, null, _showDebugInfo);

    public Task ErrorAsync(string message, Exception exception) => WriteAsync("ERROR", message, exception, true);

    /// <summary>
    /// Serializes the payload to compact JSON, ignoring reference loops, and appends it to the
    /// message with a ZENDATRALogger.&lt;method&gt; prefix. WriteAsync runs synchronously and
    /// returns a completed task, so Wait returns at once.
    /// </summary>
    public void LogMessage(object payload, string message, string method)
        => WriteAsync("DEBUG", LogTextBuilder($"{message} {JsonConvert.SerializeObject(payload, Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}", method, nameof(ZENDATRALogger)), null, _showDebugInfo).Wait();

    public void ClearLogFile()
    {
        lock (_fileLock)
        {
            var path = GetLogFilePath();
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    public Task<byte[]> ReadAllBytesAsync()
    {
        lock (_fileLock)
        {
            var path = GetLogFilePath();
            // Returns null, not an empty array, when no log file exists yet.
            return Task.FromResult(File.Exists(path) ? File.ReadAllBytes(path) : null);
        }
    }

    private Task WriteAsync(string level, string message, Exception exception, bool enabled)
    {
        if (!enabled)
            return Task.CompletedTask;

        // The timestamp is UTC in yyyy-MM-dd HH:mm:ss form, followed by the bracketed level. An
        // exception is appended on its own line through its ToString output.
        var text = new StringBuilder($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} [{level}] {message}");
        if (exception != null)
            text.Append(Environment.NewLine).Append(exception);
        lock (_fileLock)
        {
            var path = GetLogFilePath();
            // Creates the App_Data folder when it is missing, so the first append can create the
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, text.AppendLine().ToString());
        }

        return Task.CompletedTask;
    }
}
