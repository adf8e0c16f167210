namespace SELVOTEC.Core.Models;

public sealed class BatchExecutionPlan
{
    public List<FileScanItem> ExecutionItems { get; } = [];

    public List<BatchSkippedItem> SkippedItems { get; } = [];

    public int DegreeOfParallelism { get; set; } = 1;

    public bool RequiresSerialExecution { get; set; }
}

public sealed class BatchSkippedItem
{
    public FileScanItem Item { get; set; } = new();

    public string Message { get; set; } = string.Empty;

    public string ConflictingPath { get; set; } = string.Empty;
}
