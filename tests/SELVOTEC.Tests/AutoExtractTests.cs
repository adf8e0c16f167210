using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.Tests;

public sealed class AutoExtractTests
{
    private static List<string> CreateFiles(TestWorkspace workspace)
    {
        var first = workspace.PathOf("a.docx");
        var second = workspace.PathOf("b.docx");
        TestDocuments.CreateDocx(first, "合同甲方是北京星辰科技有限公司。北京星辰科技有限公司负责交付。联系邮箱 alice@example.com", "Project Phoenix is confidential.", "机密文件", false);
        TestDocuments.CreateDocx(second, "乙方是上海海风贸易公司。北京星辰科技有限公司付款。", "Project Phoenix launches soon.", "机密文件", false);
        return [first, second];
    }

    [Fact]
    public void ChosenCandidatesBecomeRulesAndUndoRemovesExactlyThatBatch()
    {
        using var workspace = new TestWorkspace();
        var files = CreateFiles(workspace);
        var notWord = workspace.PathOf("broken.docx");
        File.WriteAllText(notWord, "not a word document");
        var existing = new RuleDefinition { Id = "R1", SearchText = "机密文件", ReplacementText = "文件" };
        workspace.Dialogs.ChooseCandidates = candidates => candidates.Take(3).ToList();
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm();
            var items = files.Append(notWord).Select(path => new FileScanItem { SourcePath = path }).ToList();
            await form.RunAutoExtractForTestAsync(items, [existing], new AutoExtractSettings { KeywordCount = 2 });

            Assert.Contains("EXTRACT_SKIP", form.LogTextForTest);
            Assert.Equal(["R1", "AE0001", "AE0002", "AE0003"], form.RulesForTest.Select(rule => rule.Id));
            Assert.Equal(workspace.Dialogs.PreviewedCandidates.Take(3).Select(candidate => candidate.Text), form.RulesForTest.Skip(1).Select(rule => rule.SearchText));
            Assert.True(form.IsUndoAutoExtractEnabledForTest);

            form.UndoAutoExtractForTest();

            Assert.Equal(["R1"], form.RulesForTest.Select(rule => rule.Id));
            Assert.False(form.IsUndoAutoExtractEnabledForTest);
            form.Close();
        });

        Assert.Equal(["关键词", "词语", "句子"], workspace.Dialogs.PreviewedCandidates.Select(candidate => candidate.Category).Distinct());
        Assert.DoesNotContain(workspace.Dialogs.PreviewedCandidates, candidate => candidate.Text == "机密文件");
    }

    [Fact]
    public async Task EachSettingNarrowsTheCandidates()
    {
        using var workspace = new TestWorkspace();
        var files = CreateFiles(workspace);
        var service = new AutoExtractService();
        async Task<List<ExtractionCandidate>> Extract(AutoExtractSettings settings, params RuleDefinition[] rules) =>
            (await service.ExtractAsync(files, settings, rules, null, CancellationToken.None)).Candidates;

        var all = await Extract(new AutoExtractSettings { KeywordCount = 2, ExcludeEmails = false });
        Assert.Equal(all.Count, all.Select(candidate => candidate.Text).Distinct().Count());
        Assert.Equal(["词频", "TF-IDF", "TextRank", "中文分词", "英文单词", "中文句子", "英文句子"], all.Select(candidate => candidate.Method).Distinct());
        Assert.Contains(all, candidate => candidate.Text.Contains("alice"));
        Assert.Contains(all, candidate => candidate.Text == "Project Phoenix is confidential" && candidate.Frequency == 1);
        Assert.Contains(all, candidate => candidate.Text == "北京" && candidate.Frequency == 3);

        Assert.DoesNotContain(await Extract(new AutoExtractSettings { KeywordCount = 2 }), candidate => candidate.Text.Contains("alice") || candidate.Text.Contains("example"));
        Assert.DoesNotContain(await Extract(new AutoExtractSettings { ExtractKeywords = false }), candidate => candidate.Category == "关键词");
        Assert.DoesNotContain(await Extract(new AutoExtractSettings { ExtractWords = false, ExtractSentences = false }), candidate => candidate.Category != "关键词");
        Assert.Equal(["英文单词"], (await Extract(new AutoExtractSettings { ExtractKeywords = false, ExtractSentences = false, ExtractChineseWords = false })).Select(candidate => candidate.Method).Distinct());
        Assert.All(await Extract(new AutoExtractSettings { MinEnglishLength = 8, MinChineseLength = 6 }), candidate => Assert.True(candidate.Text.Length >= 6));
        Assert.DoesNotContain(await Extract(new AutoExtractSettings(), new RuleDefinition { SearchText = "北京" }), candidate => candidate.Text == "北京");
        Assert.Equal(2, (await Extract(new AutoExtractSettings { KeywordCount = 2, ExtractWords = false, ExtractSentences = false, UseKeywordTfIdf = false, UseKeywordTextRank = false })).Count);
    }
}
