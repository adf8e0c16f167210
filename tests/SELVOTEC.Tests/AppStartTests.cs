using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.Tests;

public sealed class AppStartTests
{
    [Fact]
    public void StartingLogsAppStartAndARestartKeepsFoldersAndSettings()
    {
        using var workspace = new TestWorkspace();
        var source = workspace.PathOf("source");
        TestDocuments.CreateDocx(Path.Combine(source, "a.docx"), "正文", "表格", "页眉", false);
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm();
            form.Show();
            await UiThread.WaitUntilAsync(() => form.LogTextForTest.Contains("APP_START"));
            Assert.Contains("CONFIG_DEFAULT", form.LogTextForTest);
            Assert.Equal(new[] { "替换", "恢复", "设置" }, form.Controls.OfType<Control>().SelectMany(AllControls).OfType<TabPage>().Select(tab => tab.Text));
            await form.RunAutoExtractForTestAsync([], [], new AutoExtractSettings { WordCount = 7, SentenceDelimiters = "|", ExcludeEmails = false });
            await form.ApplyReplaceSourceSelectionForTestAsync(source);
            form.Close();

            var reopened = workspace.CreateForm();
            reopened.Show();
            await UiThread.WaitUntilAsync(() => reopened.LogTextForTest.Contains("SCAN_DONE"));
            Assert.DoesNotContain("CONFIG_DEFAULT", reopened.LogTextForTest);
            Assert.Single(reopened.ReplaceItemsForTest);
            reopened.Close();
        });

        var config = workspace.ConfigurationService.Load().Config;
        Assert.Equal(source, config.LastReplaceSourceDirectory);
        Assert.Equal(7, config.Settings.AutoExtract.WordCount);
        Assert.Equal("|", config.Settings.AutoExtract.SentenceDelimiters);
        Assert.False(config.Settings.AutoExtract.ExcludeEmails);
    }

    [Theory]
    [InlineData(DialogResult.Yes)]
    [InlineData(DialogResult.No)]
    public void ACorruptedConfigAsksToRebuildOrCloses(DialogResult answer)
    {
        using var workspace = new TestWorkspace();
        File.WriteAllText(workspace.ConfigPath, "{");
        workspace.Dialogs.MessageAnswer = answer;
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm();
            form.Show();
            await UiThread.WaitUntilAsync(() => form.IsDisposed || form.LogTextForTest.Contains("CONFIG_RESET"));
            Assert.Equal(answer == DialogResult.No, form.IsDisposed);
            if (!form.IsDisposed)
            {
                form.Close();
            }
        });

        Assert.Contains(workspace.Dialogs.Messages, message => message.StartsWith("配置文件损坏"));
        Assert.Equal(answer == DialogResult.No, workspace.ConfigurationService.Load().IsCorrupted);
    }

    [Fact]
    public void ALogFileThatCannotBeWrittenIsReportedInTheWindow()
    {
        using var workspace = new TestWorkspace();
        var blockedLogDirectory = workspace.PathOf("logs-is-a-file");
        File.WriteAllText(blockedLogDirectory, string.Empty);
        UiThread.Run(async () =>
        {
            var form = workspace.CreateForm(new LogService(blockedLogDirectory));
            form.Show();
            await UiThread.WaitUntilAsync(() => form.LogTextForTest.Contains("LOG_WRITE_FAIL"));
            Assert.Contains("APP_START", form.LogTextForTest);
            form.Close();
        });

        Assert.Contains(workspace.Dialogs.Messages, message => message.StartsWith("日志异常"));
    }

    [Fact]
    public void TheContextMenusTickDeleteAndToggleRowsAndClearTheLog()
    {
        using var workspace = new TestWorkspace();
        UiThread.Run(() =>
        {
            var form = workspace.CreateForm();
            Assert.Equal(["复制全部", "清空"], form.LogContextMenuItemsForTest);
            Assert.Equal(["勾选选中行", "取消勾选选中行", "删除选中行"], form.RestoreContextMenuItemsForTest);
            Assert.Equal(["启用选中规则", "禁用选中规则", "删除选中规则"], form.RuleContextMenuItemsForTest);

            form.LoadReplaceItemsForTest([new FileScanItem { SourcePath = "/a.docx" }, new FileScanItem { SourcePath = "/b.docx" }]);
            form.SetReplaceItemSelectionForTest([0], false);
            form.DeleteReplaceItemsForTest([1]);
            Assert.Equal([("/a.docx", false)], form.ReplaceItemsForTest.Select(item => (item.SourcePath, item.IsSelected)));
            Assert.False(form.IsAutoExtractEnabledForTest);

            form.LoadRulesForTest([new RuleDefinition { Id = "R1" }, new RuleDefinition { Id = "R2" }]);
            form.SetRuleEnabledForTest([0], false);
            form.DeleteRulesForTest([1]);
            Assert.Equal([("R1", false)], form.RulesForTest.Select(rule => (rule.Id, rule.IsEnabled)));

            form.AppendLogTextForTest("日志");
            form.ClearLogsForTest();
            Assert.Equal(string.Empty, form.LogTextForTest);
            form.Close();
            return Task.CompletedTask;
        });
    }

    private static IEnumerable<Control> AllControls(Control control)
    {
        return new[] { control }.Concat(control.Controls.OfType<Control>().SelectMany(AllControls));
    }
}
