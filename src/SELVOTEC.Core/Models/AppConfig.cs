namespace SELVOTEC.Core.Models;

public sealed class AppConfig
{
    public string LastReplaceSourceDirectory { get; set; } = string.Empty;

    public string LastReplaceOutputDirectory { get; set; } = string.Empty;

    public string LastRestoreSourceDirectory { get; set; } = string.Empty;

    public string LastRestoreOutputDirectory { get; set; } = string.Empty;

    public AppSettings Settings { get; set; } = new();
}

public sealed class AppSettings
{
    public bool EnableJsonDiffEncryption { get; set; }

    public bool EnableImageReplacement { get; set; }

    public bool UseFixedImageSeed { get; set; }

    public int FixedImageSeed { get; set; } = 1;

    public AutoExtractSettings AutoExtract { get; set; } = new();
}

public sealed class AutoExtractSettings
{
    public bool ExtractKeywords { get; set; } = true;

    public bool ExtractWords { get; set; } = true;

    public bool ExtractSentences { get; set; } = true;

    public bool UseKeywordFrequency { get; set; } = true;

    public bool UseKeywordTfIdf { get; set; } = true;

    public bool UseKeywordTextRank { get; set; } = true;

    public bool ExtractChineseWords { get; set; } = true;

    public bool ExtractEnglishWords { get; set; } = true;

    public bool ExtractChineseSentences { get; set; } = true;

    public bool ExtractEnglishSentences { get; set; } = true;

    public bool ExcludeEmails { get; set; } = true;

    public int KeywordCount { get; set; } = 10;

    public int WordCount { get; set; } = 20;

    public int SentenceCount { get; set; } = 10;

    public int MinChineseLength { get; set; } = 2;

    public int MinEnglishLength { get; set; } = 3;

    public string SentenceDelimiters { get; set; } = "。！？；.!?;";
}

public sealed class ConfigurationLoadResult
{
    public AppConfig Config { get; set; } = new();

    public bool IsMissing { get; set; }

    public bool IsCorrupted { get; set; }

    public string ErrorMessage { get; set; } = string.Empty;
}
