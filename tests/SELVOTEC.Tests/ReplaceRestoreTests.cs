using System.Diagnostics;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.Tests;

public sealed class ReplaceRestoreTests
{
    private static readonly RuleFile Rules = new()
    {
        Rules =
        [
            new RuleDefinition { Id = "C1", MatchMode = RuleMatchMode.Template, SearchText = "甲公司", ReplacementText = "某公司{n}" },
            new RuleDefinition { Id = "C2", SearchText = "乙方", ReplacementText = "丙方" },
            new RuleDefinition { Id = "F1", Target = RuleTarget.FileName, SearchText = "甲公司", ReplacementText = "X" }
        ]
    };

    [Fact]
    public void ReplacedDocumentsAreRestoredFromTheirDiffAndBmpPackages()
    {
        using var workspace = new TestWorkspace();
        var source = workspace.PathOf("source");
        var replaced = workspace.PathOf("replaced");
        TestDocuments.CreateDocx(Path.Combine(source, "合同-甲公司.docx"), "甲公司与乙方签订合同", "甲公司盖章", "甲公司页眉", true);
        TestDocuments.CreateDocx(Path.Combine(source, "sub", "b.docx"), "Secret text", "甲公司", "header", false);
        File.WriteAllText(Path.Combine(source, "sub", "broken.docx"), "不是 Word 文档");
        workspace.ConfigurationService.Save(new AppConfig { Settings = { EnableImageReplacement = true } });
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm();
            form.LoadRulesForTest(Rules.Rules);
            await form.RefreshReplaceScanForTestAsync(source, replaced);
            Assert.True(form.IsStartReplaceEnabledForTest);
            await form.ExecuteReplaceBatchForTestAsync(form.ReplaceItemsForTest, Rules, source, null, false, 7);
            Assert.Contains("替换完成。成功 2，失败 1，停止 0，累计命中 6。", workspace.Dialogs.Messages.Last());
            Assert.Contains("REPLACE_FILE_DONE", form.LogTextForTest);

            foreach (var format in new[] { ".diff", ".bmp" })
            {
                await form.RefreshRestoreScanForTestAsync(replaced, workspace.PathOf("restored" + format), format);
                Assert.Equal(2, form.RestoreItemsForTest.Count);
                await form.ExecuteRestoreBatchForTestAsync(form.RestoreItemsForTest, replaced, null);
                Assert.Contains("恢复完成。成功 2，失败 0", workspace.Dialogs.Messages.Last());
            }

            form.Close();
        });

        var output = Path.Combine(replaced, "合同-X.docx");
        Assert.True(File.Exists(output + ".diff") && File.Exists(output + ".bmp") && File.Exists(Path.Combine(replaced, "sub", "b.docx")));
        Assert.Empty(Directory.GetFiles(Path.Combine(replaced, "sub"), "broken.*"));
        Assert.Equal("某公司1与丙方签订合同\n某公司2盖章\n\n某公司3页眉", TestDocuments.ReadText(output));
        Assert.NotEqual(TestDocuments.ReadFirstImage(Path.Combine(source, "合同-甲公司.docx")), TestDocuments.ReadFirstImage(output));
        foreach (var restored in new[] { "restored.diff", "restored.bmp" })
        {
            foreach (var name in new[] { "合同-甲公司.docx", Path.Combine("sub", "b.docx") })
            {
                Assert.Equal(TestDocuments.ReadText(Path.Combine(source, name)), TestDocuments.ReadText(workspace.PathOf(restored, name)));
            }

            Assert.Equal(TestDocuments.ReadFirstImage(Path.Combine(source, "合同-甲公司.docx")), TestDocuments.ReadFirstImage(workspace.PathOf(restored, "合同-甲公司.docx")));
            Assert.Equal([("甲公司与乙", false), ("方签订合同", true)], TestDocuments.ReadFirstRuns(workspace.PathOf(restored, "合同-甲公司.docx")));
        }
    }

    [Fact]
    public void StoppingBeforeAQueuedFileStartsCountsItAsStopped()
    {
        using var workspace = new TestWorkspace();
        var logService = new LogService(workspace.PathOf("logs"));
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm(logService);
            logService.EntryWritten += (_, entry) =>
            {
                if (entry.EventCode == "REPLACE_FILE_START") form.RequestStopReplaceForTest();
                if (entry.EventCode == "RESTORE_FILE_START") form.RequestStopRestoreForTest();
            };
            var item = new FileScanItem { SourcePath = workspace.PathOf("a.docx"), OutputPath = workspace.PathOf("out", "a.docx") };
            await form.ExecuteReplaceBatchForTestAsync([item], Rules, workspace.Root, null, false, null);
            Assert.Contains("替换完成。成功 0，失败 0，停止 1", workspace.Dialogs.Messages.Last());
            await form.ExecuteRestoreBatchForTestAsync([item], workspace.Root, null);
            Assert.Contains("恢复完成。成功 0，失败 0，停止 1", workspace.Dialogs.Messages.Last());
            form.Close();
        });
    }

    [Fact]
    public void AnEncryptedPackageIsReadBackFromItsBmpAndAnEditedOutputIsRefused()
    {
        using var workspace = new TestWorkspace();
        var processor = workspace.CreateProcessor();
        var original = workspace.PathOf("a.docx");
        TestDocuments.CreateDocx(original, "甲公司的秘密", "表格", "页眉", false);
        var output = workspace.PathOf("out", "a.docx");
        Directory.CreateDirectory(workspace.PathOf("out"));
        var replaceItem = new FileScanItem { SourcePath = original, OutputPath = output, DiffPath = output + ".diff" };

        var replaced = processor.ProcessFile(replaceItem, Rules, output, OperationType.Replace, null, CancellationToken.None, encryptDiff: true);

        Assert.True(replaced.Success, replaced.Message);
        Assert.Equal((1, ProcessingStatus.Success), (replaceItem.TextOperationCount, replaceItem.Status));
        var package = File.ReadAllBytes(output + ".diff");
        Assert.StartsWith("SELVOTEC-AES1", Encoding.ASCII.GetString(package));
        Assert.DoesNotContain("甲公司", Encoding.UTF8.GetString(package));
        var restoreItem = new FileScanItem { SourcePath = output, OutputPath = workspace.PathOf("back", "a.docx"), DiffPath = replaced.BmpPath! };
        Directory.CreateDirectory(workspace.PathOf("back"));
        Assert.True(processor.ProcessFile(restoreItem, new RuleFile(), restoreItem.OutputPath, OperationType.Restore, null, CancellationToken.None).Success);
        Assert.Equal(TestDocuments.ReadText(original), TestDocuments.ReadText(restoreItem.OutputPath));

        using (var document = WordprocessingDocument.Open(output, true))
        {
            document.MainDocumentPart!.Document!.Body!.PrependChild(new Paragraph(new Run(new Text("改动"))));
        }

        var refused = processor.ProcessFile(restoreItem, new RuleFile(), restoreItem.OutputPath, OperationType.Restore, null, CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Contains("已被修改", refused.Message);
        Assert.Equal(ProcessingStatus.Failed, restoreItem.Status);
        Assert.NotNull(refused.Exception);
    }

    [Fact]
    public void ThePlannerSkipsConflictingOutputsAndRunsADocBatchSerially()
    {
        var first = new FileScanItem { SourcePath = "/s/a.docx", OutputPath = "/o/x.docx", DiffPath = "/o/x.docx.diff" };
        var second = new FileScanItem { SourcePath = "/s/b.docx", OutputPath = "/o/x.docx", DiffPath = "/o/x.docx.diff" };
        var third = new FileScanItem { SourcePath = "/s/c.docx", OutputPath = "/o/c.docx", DiffPath = "/o/c.docx.diff" };
        var doc = new FileScanItem { SourcePath = "/s/d.doc", OutputPath = "/o/d.doc", DiffPath = "/o/d.doc.diff" };
        var planner = new BatchExecutionPlanner();

        var plan = planner.CreatePlan([first, second, third], 8);
        var serialPlan = planner.CreatePlan([first, third, doc], 8);

        Assert.Equal([first, third], plan.ExecutionItems);
        Assert.Equal((second, Path.GetFullPath("/o/x.docx")), (plan.SkippedItems.Single().Item, plan.SkippedItems.Single().ConflictingPath));
        Assert.Equal((2, false), (plan.DegreeOfParallelism, plan.RequiresSerialExecution));
        Assert.Equal((1, true), (serialPlan.DegreeOfParallelism, serialPlan.RequiresSerialExecution));
    }

    [Fact]
    public void TheSameOrANestedFolderIsRefused()
    {
        using var workspace = new TestWorkspace();
        var scan = new FileScanService(workspace.RuleService);
        var source = workspace.PathOf("source");
        TestDocuments.CreateDocx(Path.Combine(source, "a.docx"), "正文", "表格", "页眉", false);

        Assert.Single(scan.ValidateReplaceDirectories(source, source + Path.DirectorySeparatorChar));
        Assert.Single(scan.ValidateReplaceDirectories(source, Path.Combine(source, "out")));
        Assert.Single(scan.ValidateRestoreDirectories(Path.Combine(source, "sub"), source));
        Assert.Empty(scan.ValidateReplaceDirectories(source, workspace.PathOf("source-out")));
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm();
            await form.RefreshReplaceScanForTestAsync(source, source);
            Assert.False(form.IsStartReplaceEnabledForTest);
            Assert.Contains("SCAN_BLOCK", form.LogTextForTest);
            Assert.Equal(string.Empty, form.ReplaceItemsForTest.Single().OutputPath);
            form.Close();
        });
    }

    [Fact]
    public void ADocFileIsReplacedAndRestoredThroughLibreOffice()
    {
        using var workspace = new TestWorkspace();
        var processor = workspace.CreateProcessor();
        TestDocuments.CreateDocx(workspace.PathOf("a.docx"), "甲公司在此签字", "甲公司", "页眉", false);
        using (var process = Process.Start(new ProcessStartInfo("soffice", $"--headless --convert-to doc --outdir \"{workspace.Root}\" \"{workspace.PathOf("a.docx")}\"") { UseShellExecute = false, RedirectStandardOutput = true })!)
        {
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        var original = workspace.PathOf("a.doc");
        var output = workspace.PathOf("out", "a.doc");
        Directory.CreateDirectory(workspace.PathOf("out"));
        Directory.CreateDirectory(workspace.PathOf("back"));
        var replaced = processor.ProcessFile(new FileScanItem { SourcePath = original, OutputPath = output, DiffPath = output + ".diff" }, Rules, output, OperationType.Replace, null, CancellationToken.None);
        Assert.True(replaced.Success, replaced.Message);
        Assert.DoesNotContain("甲公司", TestDocuments.ReadText(output));

        var restoreItem = new FileScanItem { SourcePath = output, OutputPath = workspace.PathOf("back", "a.doc"), DiffPath = output + ".diff" };
        var restored = processor.ProcessFile(restoreItem, new RuleFile(), restoreItem.OutputPath, OperationType.Restore, null, CancellationToken.None);

        Assert.True(restored.Success, restored.Message);
        Assert.Equal(TestDocuments.ReadText(original), TestDocuments.ReadText(restoreItem.OutputPath));
    }
}
