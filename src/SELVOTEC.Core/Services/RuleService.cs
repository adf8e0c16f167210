using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class RuleService
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new StringEnumConverter() }
    };

    public RuleFile Load(string path)
    {
        RuleFile? ruleFile;
        try
        {
            ruleFile = JsonConvert.DeserializeObject<RuleFile>(File.ReadAllText(path), JsonSettings);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} 不是有效的规则文件: {ex.Message}", ex);
        }

        if (ruleFile is null
            || ruleFile.Format != RuleFile.CurrentFormat
            || ruleFile.Version < 1
            || ruleFile.Version > RuleFile.CurrentVersion)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} 不是有效的规则文件（格式应为 {RuleFile.CurrentFormat}，版本不高于 {RuleFile.CurrentVersion}）。");
        }

        return ruleFile;
    }

    public void Save(string path, RuleFile ruleFile)
    {
        File.WriteAllText(path, JsonConvert.SerializeObject(ruleFile, JsonSettings));
    }

    public RuleValidationReport Validate(RuleFile ruleFile)
    {
        var report = new RuleValidationReport();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var searchTexts = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < ruleFile.Rules.Count; index++)
        {
            var rule = ruleFile.Rules[index];
            void Add(RuleValidationSeverity severity, string message) => report.Issues.Add(new RuleValidationIssue
            {
                Severity = severity,
                RowNumber = index + 1,
                RuleId = rule.Id ?? string.Empty,
                Message = message
            });

            if (string.IsNullOrWhiteSpace(rule.Id))
            {
                Add(RuleValidationSeverity.Error, "规则 ID 为空。");
            }
            else if (!ids.Add(rule.Id.Trim()))
            {
                Add(RuleValidationSeverity.Error, "规则 ID 重复。");
            }

            if (rule.MatchMode == RuleMatchMode.Regex && !string.IsNullOrEmpty(rule.SearchText))
            {
                try
                {
                    _ = new Regex(rule.SearchText);
                }
                catch (ArgumentException ex)
                {
                    Add(RuleValidationSeverity.Error, "正则表达式无效: " + ex.Message);
                }
            }

            if (!rule.IsEnabled)
            {
                continue;
            }

            if (string.IsNullOrEmpty(rule.SearchText))
            {
                Add(RuleValidationSeverity.Error, "启用的规则原文本为空。");
            }
            else if (!searchTexts.Add(rule.SearchText))
            {
                Add(RuleValidationSeverity.Warning, "原文本与前面的启用规则重复。");
            }

            if (string.IsNullOrEmpty(rule.ReplacementText))
            {
                Add(RuleValidationSeverity.Warning, "启用的规则新文本为空，命中内容将被删除。");
            }
        }

        return report;
    }

    public string FormatIssue(RuleValidationIssue issue)
    {
        var severity = issue.Severity switch
        {
            RuleValidationSeverity.Error => "错误",
            RuleValidationSeverity.Warning => "警告",
            _ => "提示"
        };
        var id = string.IsNullOrWhiteSpace(issue.RuleId) ? "<空>" : issue.RuleId;
        return $"[{severity}] 第 {issue.RowNumber} 行规则（ID: {id}）: {issue.Message}";
    }

    public RuleDefinition CreateAutoExtractRule(ExtractionCandidate candidate, IList<RuleDefinition> existingRules)
    {
        var usedIds = new HashSet<string>(existingRules.Select(rule => rule.Id ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (usedIds.Contains($"AE{number:0000}"))
        {
            number++;
        }

        var id = $"AE{number:0000}";
        return new RuleDefinition
        {
            Id = id,
            Name = $"AUTO-{number:0000}",
            IsEnabled = true,
            MatchMode = RuleMatchMode.Text,
            Target = RuleTarget.Content,
            IsCaseSensitive = true,
            SearchText = candidate.Text,
            ReplacementText = id,
            Note = $"自动提取: 类别={candidate.Category}，方法={candidate.Method}，频次={candidate.Frequency}"
        };
    }

    public static bool AppliesTo(RuleDefinition rule, RuleTarget target)
    {
        return rule.IsEnabled
            && !string.IsNullOrEmpty(rule.SearchText)
            && (rule.Target == target || rule.Target == RuleTarget.Both);
    }

    public List<(int Index, int Length, string Replacement)> FindMatches(RuleDefinition rule, string text, int firstHitNumber)
    {
        var pattern = rule.MatchMode == RuleMatchMode.Regex ? rule.SearchText : Regex.Escape(rule.SearchText);
        if (rule.IsWholeWord)
        {
            pattern = $@"(?<![\p{{L}}\p{{N}}_])(?:{pattern})(?![\p{{L}}\p{{N}}_])";
        }

        var options = RegexOptions.CultureInvariant | (rule.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        var matches = new List<(int Index, int Length, string Replacement)>();
        foreach (Match match in Regex.Matches(text, pattern, options))
        {
            if (match.Length == 0)
            {
                continue;
            }

            var replacement = rule.MatchMode switch
            {
                RuleMatchMode.Regex => match.Result(rule.ReplacementText ?? string.Empty),
                RuleMatchMode.Template => (rule.ReplacementText ?? string.Empty).Replace("{n}", (firstHitNumber + matches.Count).ToString()),
                _ => rule.ReplacementText ?? string.Empty
            };
            matches.Add((match.Index, match.Length, replacement));
        }

        return matches;
    }

    public string ApplyRules(string text, IEnumerable<RuleDefinition> rules, RuleTarget target)
    {
        foreach (var rule in rules.Where(rule => AppliesTo(rule, target)))
        {
            foreach (var match in FindMatches(rule, text, 1).AsEnumerable().Reverse())
            {
                text = text.Substring(0, match.Index) + match.Replacement + text.Substring(match.Index + match.Length);
            }
        }

        return text;
    }
}
