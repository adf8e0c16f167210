namespace SELVOTEC.Core.Models;

public sealed class FileScanItem
{
    public bool IsSelected { get; set; } = true;

    public string SourcePath { get; set; } = string.Empty;

    public string OutputPath { get; set; } = string.Empty;

    public string DiffPath { get; set; } = string.Empty;

    public int TextOperationCount { get; set; }

    public int ImageOperationCount { get; set; }

    public ProcessingStatus Status { get; set; } = ProcessingStatus.Pending;

    public string FileName => Path.GetFileName(SourcePath);
}

public enum ProcessingStatus
{
    Pending,
    Queued,
    Processing,
    Success,
    Failed,
    Skipped,
    Stopped
}
