namespace Solraro.App.Services.Logging;

/// <summary>Diagnostics of the main panel's position, written to the program's log.</summary>
public static class PositionDiagLogger
{
    public static void Write(string message) => FileLogger.Instance.WriteLine("PositionDiag", message);
}

/// <summary>Diagnostics of monitor changes and captures, written to the program's log.</summary>
public static class MonitorDiagLogger
{
    public static void Write(string message) => FileLogger.Instance.WriteLine("MonitorDiag", message);
}
