using System;
using System.IO;

namespace Solraro.App.Services.Logging;

/// <summary>
/// The program's log: timestamped lines appended to Solraro\solraro_log.txt in the user's
/// application data folder. Thread-safe; a failure to write is swallowed so that logging never
/// breaks its caller.
/// </summary>
public sealed class FileLogger
{
    private const string LogFileName = "solraro_log.txt";

    private static readonly Lazy<FileLogger> _instance = new(() => new FileLogger());

    private readonly object _lock = new();
    private readonly string _logFilePath;

    public static FileLogger Instance => _instance.Value;

    private FileLogger()
    {
        var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solraro");
        _logFilePath = Path.Combine(appDataDir, LogFileName);
    }

    public void WriteLine(string message) => WriteLine("General", message);

    public void WriteLine(string category, string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
                File.AppendAllText(_logFilePath, line);
            }
        }
        catch
        {
        }
    }
}
