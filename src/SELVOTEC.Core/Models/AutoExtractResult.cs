namespace SELVOTEC.Core.Models;

public sealed class AutoExtractResult
{
    public List<ExtractionCandidate> Candidates { get; } = [];

    public List<string> Warnings { get; } = [];
}

public sealed class ExtractionCandidate
{
    public string Text { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    public int Frequency { get; set; }
}

public sealed class ExtractionProgress
{
    public int Current { get; set; }

    public int Total { get; set; }

    public string Message { get; set; } = string.Empty;
}
