namespace SELVOTEC.Core.Models;

public sealed class RuleValidationReport
{
    public List<RuleValidationIssue> Issues { get; } = [];

    public bool HasErrors => Issues.Any(issue => issue.Severity == RuleValidationSeverity.Error);
}

public sealed class RuleValidationIssue
{
    public RuleValidationSeverity Severity { get; set; }

    public int RowNumber { get; set; }

    public string RuleId { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public enum RuleValidationSeverity
{
    Info,
    Warning,
    Error
}
