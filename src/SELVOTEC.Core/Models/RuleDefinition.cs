namespace SELVOTEC.Core.Models;

public sealed class RuleDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public RuleMatchMode MatchMode { get; set; } = RuleMatchMode.Text;

    public RuleTarget Target { get; set; } = RuleTarget.Content;

    public bool IsCaseSensitive { get; set; }

    public bool IsWholeWord { get; set; }

    public string SearchText { get; set; } = string.Empty;

    public string ReplacementText { get; set; } = string.Empty;

    public string Note { get; set; } = string.Empty;
}

public enum RuleMatchMode
{
    Text,
    Regex,
    Template
}

public enum RuleTarget
{
    Content,
    FileName,
    Both
}

public sealed class RuleFile
{
    public const string CurrentFormat = "SELVOTEC.RULE";

    public const int CurrentVersion = 1;

    public string Format { get; set; } = CurrentFormat;

    public int Version { get; set; } = CurrentVersion;

    public List<RuleDefinition> Rules { get; set; } = [];
}
