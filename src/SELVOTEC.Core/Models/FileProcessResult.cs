namespace SELVOTEC.Core.Models;

public enum OperationType
{
    Replace,
    Restore
}

public sealed class FileProcessProgress
{
    public string FilePath { get; set; } = string.Empty;

    public int Percent { get; set; }

    public string CurrentRule { get; set; } = string.Empty;

    public int TextOperationCount { get; set; }

    public int ImageOperationCount { get; set; }

    public string Message { get; set; } = string.Empty;

    public bool IsWarning { get; set; }
}

public sealed class FileProcessResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public int TextOperationCount { get; set; }

    public int ImageOperationCount { get; set; }

    public string? BmpPath { get; set; }

    public Exception? Exception { get; set; }
}
