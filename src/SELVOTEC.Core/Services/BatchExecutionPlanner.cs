using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class BatchExecutionPlanner
{
    public BatchExecutionPlan CreatePlan(IEnumerable<FileScanItem> items, int processorCount)
    {
        var plan = new BatchExecutionPlan();
        var claimedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var paths = new[] { item.OutputPath, item.DiffPath }
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(Path.GetFullPath)
                .ToList();
            var conflictingPath = paths.FirstOrDefault(claimedPaths.Contains);
            if (conflictingPath is not null)
            {
                plan.SkippedItems.Add(new BatchSkippedItem
                {
                    Item = item,
                    Message = "输出路径与同批次的其他文件冲突，已跳过。",
                    ConflictingPath = conflictingPath
                });
                continue;
            }

            claimedPaths.UnionWith(paths);
            plan.ExecutionItems.Add(item);
        }

        plan.RequiresSerialExecution = plan.ExecutionItems.Any(item =>
            string.Equals(Path.GetExtension(item.SourcePath), ".doc", StringComparison.OrdinalIgnoreCase));
        plan.DegreeOfParallelism = plan.RequiresSerialExecution
            ? 1
            : Math.Max(1, Math.Min(processorCount, plan.ExecutionItems.Count));
        return plan;
    }
}
