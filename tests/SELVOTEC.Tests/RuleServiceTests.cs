using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.Tests;

public sealed class RuleServiceTests
{
    private readonly RuleService _ruleService = new();

    [Fact]
    public void ARuleFileSurvivesSaveAndLoadAndOtherFilesAreRefused()
    {
        using var workspace = new TestWorkspace();
        var path = workspace.PathOf("rules.rule");
        var ruleFile = new RuleFile
        {
            Rules =
            [
                new RuleDefinition { Id = "R1", Name = "公司", SearchText = "甲公司", ReplacementText = "某公司", Note = "备注" },
                new RuleDefinition { Id = "R2", MatchMode = RuleMatchMode.Regex, Target = RuleTarget.FileName, IsEnabled = false, SearchText = @"\d+", ReplacementText = "N" }
            ]
        };

        _ruleService.Save(path, ruleFile);
        var loaded = _ruleService.Load(path);

        Assert.Contains("\"FileName\"", File.ReadAllText(path));
        Assert.Equal(
            ruleFile.Rules.Select(rule => (rule.Id, rule.Name, rule.IsEnabled, rule.MatchMode, rule.Target, rule.SearchText, rule.ReplacementText, rule.Note)),
            loaded.Rules.Select(rule => (rule.Id, rule.Name, rule.IsEnabled, rule.MatchMode, rule.Target, rule.SearchText, rule.ReplacementText, rule.Note)));

        File.WriteAllText(path, "{\"Format\":\"OTHER\",\"Version\":1}");
        Assert.Throws<InvalidDataException>(() => _ruleService.Load(path));
        File.WriteAllText(path, "not json");
        Assert.Throws<InvalidDataException>(() => _ruleService.Load(path));
    }

    [Fact]
    public void ValidationReportsEachErrorAndWarningWithItsRow()
    {
        var ruleFile = new RuleFile
        {
            Rules =
            [
                new RuleDefinition { Id = "", SearchText = "a", ReplacementText = "x" },
                new RuleDefinition { Id = "D", SearchText = "b", ReplacementText = "x" },
                new RuleDefinition { Id = "d", SearchText = "c", ReplacementText = "x" },
                new RuleDefinition { Id = "E", SearchText = "", ReplacementText = "x" },
                new RuleDefinition { Id = "F", IsEnabled = false, MatchMode = RuleMatchMode.Regex, SearchText = "(", ReplacementText = "x" },
                new RuleDefinition { Id = "G", SearchText = "g", ReplacementText = "" },
                new RuleDefinition { Id = "H", SearchText = "b", ReplacementText = "x" },
                new RuleDefinition { Id = "I", IsEnabled = false, SearchText = "", ReplacementText = "" }
            ]
        };

        var report = _ruleService.Validate(ruleFile);

        Assert.True(report.HasErrors);
        Assert.Equal(
            new[] { (1, RuleValidationSeverity.Error), (3, RuleValidationSeverity.Error), (4, RuleValidationSeverity.Error), (5, RuleValidationSeverity.Error), (6, RuleValidationSeverity.Warning), (7, RuleValidationSeverity.Warning) },
            report.Issues.Select(issue => (issue.RowNumber, issue.Severity)));
        Assert.Equal("[错误] 第 4 行规则（ID: E）: 启用的规则原文本为空。", _ruleService.FormatIssue(report.Issues[2]));
        Assert.False(_ruleService.Validate(new RuleFile { Rules = [ruleFile.Rules[1]] }).HasErrors);
    }

    [Theory]
    [InlineData(RuleMatchMode.Text, false, false, "a.b", "X", "A.B a.b axb", "X X axb")]
    [InlineData(RuleMatchMode.Text, true, false, "Cat", "Dog", "Cat cat", "Dog cat")]
    [InlineData(RuleMatchMode.Text, false, true, "cat", "dog", "cat cats _cat 猫cat cat.", "dog cats _cat 猫cat dog.")]
    [InlineData(RuleMatchMode.Regex, false, false, @"(\d+)-(\d+)", "$2-$1", "1-2 and 30-40", "2-1 and 40-30")]
    [InlineData(RuleMatchMode.Template, false, false, "张三", "人员{n}", "张三见了张三", "人员1见了人员2")]
    [InlineData(RuleMatchMode.Text, false, false, "aa", "b", "aaaaa", "bba")]
    public void EachMatchModeHonoursCaseAndWholeWord(RuleMatchMode mode, bool caseSensitive, bool wholeWord, string search, string replacement, string text, string expected)
    {
        var rule = new RuleDefinition { Id = "R", MatchMode = mode, IsCaseSensitive = caseSensitive, IsWholeWord = wholeWord, SearchText = search, ReplacementText = replacement };

        Assert.Equal(expected, _ruleService.ApplyRules(text, [rule], RuleTarget.Content));
    }

    [Fact]
    public void RulesApplyInOrderOnlyWhenEnabledAndOnTheirTarget()
    {
        RuleDefinition[] rules =
        [
            new RuleDefinition { Id = "1", SearchText = "a", ReplacementText = "b" },
            new RuleDefinition { Id = "2", SearchText = "b", ReplacementText = "c", Target = RuleTarget.Both },
            new RuleDefinition { Id = "3", SearchText = "c", ReplacementText = "d", IsEnabled = false },
            new RuleDefinition { Id = "4", SearchText = "x", ReplacementText = "y", Target = RuleTarget.FileName }
        ];

        Assert.Equal("cc x", _ruleService.ApplyRules("ab x", rules, RuleTarget.Content));
        Assert.Equal("ac y", _ruleService.ApplyRules("ab x", rules, RuleTarget.FileName));
    }

    [Fact]
    public void AutoExtractRulesTakeTheNextFreeId()
    {
        var existing = new List<RuleDefinition> { new() { Id = "AE0001" }, new() { Id = "ae0002" }, new() { Id = "AE0004" } };

        var rule = _ruleService.CreateAutoExtractRule(new ExtractionCandidate { Text = "机密", Category = "词语", Method = "中文分词", Frequency = 3 }, existing);

        Assert.Equal(("AE0003", "AUTO-0003", RuleMatchMode.Text, RuleTarget.Content, "机密", "AE0003"), (rule.Id, rule.Name, rule.MatchMode, rule.Target, rule.SearchText, rule.ReplacementText));
        Assert.Contains("频次=3", rule.Note);
    }
}
