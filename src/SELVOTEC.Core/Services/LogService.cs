using System.Text;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class LogService
{
    private readonly string _logDirectory;
    private readonly object _writeLock = new();

    public LogService(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    public event EventHandler<LogEntry>? EntryWritten;

    public event EventHandler<LogWriteFailureEventArgs>? WriteFailed;

    public void Info(string eventCode, string message, string? detail = null) => Write(LogLevel.Info, eventCode, message, detail);

    public void Success(string eventCode, string message, string? detail = null) => Write(LogLevel.Success, eventCode, message, detail);

    public void Warning(string eventCode, string message, string? detail = null) => Write(LogLevel.Warning, eventCode, message, detail);

    public void Error(string eventCode, string message, string? detail = null) => Write(LogLevel.Error, eventCode, message, detail);

    private void Write(LogLevel level, string eventCode, string message, string? detail)
    {
        var entry = new LogEntry { Timestamp = DateTime.Now, Level = level, EventCode = eventCode, Message = message, Detail = detail };
        var logFilePath = Path.Combine(_logDirectory, entry.Timestamp.ToString("yyyyMMdd") + ".log");
        var line = new StringBuilder()
            .Append($"{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {eventCode} {message}")
            .AppendLine();
        if (!string.IsNullOrWhiteSpace(detail))
        {
            line.AppendLine("    " + detail!.Replace("\n", "\n    "));
        }

        try
        {
            lock (_writeLock)
            {
                Directory.CreateDirectory(_logDirectory);
                File.AppendAllText(logFilePath, line.ToString(), Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            WriteFailed?.Invoke(this, new LogWriteFailureEventArgs(logFilePath, ex));
        }

        EntryWritten?.Invoke(this, entry);
    }
}
