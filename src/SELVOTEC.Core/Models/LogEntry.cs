namespace SELVOTEC.Core.Models;

public sealed class LogEntry
{
    public DateTime Timestamp { get; set; }

    public LogLevel Level { get; set; }

    public string EventCode { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Detail { get; set; }
}

public enum LogLevel
{
    Info,
    Success,
    Warning,
    Error
}

public sealed class LogWriteFailureEventArgs(string logFilePath, Exception exception) : EventArgs
{
    public string LogFilePath { get; } = logFilePath;

    public Exception Exception { get; } = exception;
}
