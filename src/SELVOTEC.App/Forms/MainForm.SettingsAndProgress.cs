using SELVOTEC.Core.Models;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    private const string RuntimeWorkerPrefix = "[执行] ";
    private readonly RuntimeProgressThrottle _replaceProgressThrottle = new();
    private readonly RuntimeProgressThrottle _restoreProgressThrottle = new();

    private void BuildSettingsTab()
    {
        _chkJsonDiffEncryption.Text = "差异 JSON 加密";
        _chkEnableImageReplacement.Text = "启用图片替换";
        _chkUseFixedImageSeed.Text = "使用固定图片种子";
        _chkExtractKeywords.Text = "提取关键词（每种方法数量）";
        _chkKeywordFrequency.Text = "词频";
        _chkKeywordTfIdf.Text = "TF-IDF";
        _chkKeywordTextRank.Text = "TextRank";
        _chkExcludeEmails.Text = "排除邮箱";
        _chkExtractWords.Text = "提取词语（每类数量）";
        _chkChineseWords.Text = "中文词语";
        _chkEnglishWords.Text = "英文词语";
        _chkExtractSentences.Text = "提取句子（每类数量）";
        _chkChineseSentences.Text = "中文句子";
        _chkEnglishSentences.Text = "英文句子";
        ConfigureNumeric(_numFixedImageSeed, 0, int.MaxValue);
        ConfigureNumeric(_numKeywordCount, 1, 500);
        ConfigureNumeric(_numWordCount, 1, 500);
        ConfigureNumeric(_numSentenceCount, 1, 500);
        ConfigureNumeric(_numMinChineseLength, 1, 100);
        ConfigureNumeric(_numMinEnglishLength, 1, 100);

        var settings = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var row = 0;
        AddSettingRow(settings, row++, _chkJsonDiffEncryption, _chkEnableImageReplacement);
        AddSettingRow(settings, row++, _chkUseFixedImageSeed, _numFixedImageSeed);
        AddSettingRow(settings, row++, _chkExtractKeywords, _numKeywordCount);
        AddSettingRow(settings, row++, _chkKeywordFrequency, _chkKeywordTfIdf);
        AddSettingRow(settings, row++, _chkKeywordTextRank, _chkExcludeEmails);
        AddSettingRow(settings, row++, _chkExtractWords, _numWordCount);
        AddSettingRow(settings, row++, _chkChineseWords, _chkEnglishWords);
        AddSettingRow(settings, row++, _chkExtractSentences, _numSentenceCount);
        AddSettingRow(settings, row++, _chkChineseSentences, _chkEnglishSentences);
        AddSettingRow(settings, row++, new Label { Text = "中文最小长度", AutoSize = true }, _numMinChineseLength);
        AddSettingRow(settings, row++, new Label { Text = "英文最小长度", AutoSize = true }, _numMinEnglishLength);
        AddSettingRow(settings, row, new Label { Text = "句子分隔符", AutoSize = true }, _txtSentenceDelimiters);

        var fileRow = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, AutoSize = true };
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        fileRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _txtRuleFile.Dock = DockStyle.Fill;
        _btnOpenRules.Text = "打开规则";
        _btnOpenRules.AutoSize = true;
        _btnOpenRules.Click += OpenRules_Click;
        _btnSaveRules.Text = "保存规则";
        _btnSaveRules.AutoSize = true;
        _btnSaveRules.Click += SaveRules_Click;
        fileRow.Controls.Add(new Label { Text = "规则文件", Anchor = AnchorStyles.Left, AutoSize = true }, 0, 0);
        fileRow.Controls.Add(_txtRuleFile, 1, 0);
        fileRow.Controls.Add(_btnOpenRules, 2, 0);
        fileRow.Controls.Add(_btnSaveRules, 3, 0);

        var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        void AddButton(string text, EventHandler onClick)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += onClick;
            buttonRow.Controls.Add(button);
        }

        AddButton("新增", AddRule_Click);
        AddButton("删除", DeleteRule_Click);
        AddButton("上移", MoveRuleUp_Click);
        AddButton("下移", MoveRuleDown_Click);
        _btnUndoAutoExtract.Text = "撤销自动提取";
        _btnUndoAutoExtract.AutoSize = true;
        _btnUndoAutoExtract.Enabled = false;
        _btnUndoAutoExtract.Click += UndoAutoExtract_Click;
        buttonRow.Controls.Add(_btnUndoAutoExtract);

        ConfigureRuleGrid(_gridRules);
        _gridRules.Dock = DockStyle.Fill;
        var ruleLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(8) };
        ruleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ruleLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ruleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        ruleLayout.Controls.Add(fileRow, 0, 0);
        ruleLayout.Controls.Add(buttonRow, 0, 1);
        ruleLayout.Controls.Add(_gridRules, 0, 2);

        _settingsRuleListSplitContainer = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
        _settingsRuleListSplitContainer.Panel1.Controls.Add(settings);
        _settingsRuleListSplitContainer.Panel2.Controls.Add(ruleLayout);
        _settingsRuleListSplitContainer.SizeChanged += (_, _) => ApplySettingsRuleListInitialWidth(_settingsRuleListSplitContainer);
        _settingsTab.Controls.Add(_settingsRuleListSplitContainer);
    }

    private void ApplySettingsRuleListInitialWidth(SplitContainer splitContainer)
    {
        var available = splitContainer.ClientSize.Width - splitContainer.SplitterWidth;
        if (_settingsRuleListInitialWidthApplied || available <= splitContainer.Panel1MinSize + splitContainer.Panel2MinSize)
        {
            return;
        }

        splitContainer.SplitterDistance = Math.Max(splitContainer.Panel1MinSize, available * 2 / 5);
        _settingsRuleListInitialWidthApplied = true;
    }

    private void ConfigureContextMenus()
    {
        _logContextMenu.Items.Add("复制全部", null, (_, _) => CopyAllLogs());
        _logContextMenu.Items.Add("清空", null, (_, _) => ClearLogBox());
        _logBox.ContextMenuStrip = _logContextMenu;
        foreach (var (menu, grid, items) in new[] { (_replaceGridContextMenu, _gridReplace, _replaceItems), (_restoreGridContextMenu, _gridRestore, _restoreItems) })
        {
            menu.Items.Add("勾选选中行", null, (_, _) => SetSelectedFileItems(grid, true));
            menu.Items.Add("取消勾选选中行", null, (_, _) => SetSelectedFileItems(grid, false));
            menu.Items.Add("删除选中行", null, (_, _) => DeleteSelectedFileItems(items, grid));
            grid.ContextMenuStrip = menu;
        }

        _ruleGridContextMenu.Items.Add("启用选中规则", null, (_, _) => SetSelectedRulesEnabled(true));
        _ruleGridContextMenu.Items.Add("禁用选中规则", null, (_, _) => SetSelectedRulesEnabled(false));
        _ruleGridContextMenu.Items.Add("删除选中规则", null, (_, _) => DeleteSelectedRules());
        _gridRules.ContextMenuStrip = _ruleGridContextMenu;
    }

    private void BindData()
    {
        _gridReplace.DataSource = _replaceItems;
        _gridRestore.DataSource = _restoreItems;
        _gridRules.DataSource = _rules;
        _tabControl.SelectedIndexChanged += async (_, _) => await RefreshScanOnTabSwitchAsync();
    }

    private void ApplyConfigToUi()
    {
        _txtReplaceSource.Text = _config.LastReplaceSourceDirectory;
        _txtReplaceOutput.Text = _config.LastReplaceOutputDirectory;
        _txtRestoreSource.Text = _config.LastRestoreSourceDirectory;
        _txtRestoreOutput.Text = _config.LastRestoreOutputDirectory;
        var settings = _config.Settings;
        _chkJsonDiffEncryption.Checked = settings.EnableJsonDiffEncryption;
        _chkEnableImageReplacement.Checked = settings.EnableImageReplacement;
        _chkUseFixedImageSeed.Checked = settings.UseFixedImageSeed;
        SetNumericValue(_numFixedImageSeed, settings.FixedImageSeed);
        var extract = settings.AutoExtract;
        _chkExtractKeywords.Checked = extract.ExtractKeywords;
        _chkExtractWords.Checked = extract.ExtractWords;
        _chkExtractSentences.Checked = extract.ExtractSentences;
        _chkKeywordFrequency.Checked = extract.UseKeywordFrequency;
        _chkKeywordTfIdf.Checked = extract.UseKeywordTfIdf;
        _chkKeywordTextRank.Checked = extract.UseKeywordTextRank;
        _chkChineseWords.Checked = extract.ExtractChineseWords;
        _chkEnglishWords.Checked = extract.ExtractEnglishWords;
        _chkChineseSentences.Checked = extract.ExtractChineseSentences;
        _chkEnglishSentences.Checked = extract.ExtractEnglishSentences;
        _chkExcludeEmails.Checked = extract.ExcludeEmails;
        SetNumericValue(_numKeywordCount, extract.KeywordCount);
        SetNumericValue(_numWordCount, extract.WordCount);
        SetNumericValue(_numSentenceCount, extract.SentenceCount);
        SetNumericValue(_numMinChineseLength, extract.MinChineseLength);
        SetNumericValue(_numMinEnglishLength, extract.MinEnglishLength);
        _txtSentenceDelimiters.Text = extract.SentenceDelimiters;
    }

    private void CaptureUiToConfig()
    {
        _config.LastReplaceSourceDirectory = _txtReplaceSource.Text.Trim();
        _config.LastReplaceOutputDirectory = _txtReplaceOutput.Text.Trim();
        _config.LastRestoreSourceDirectory = _txtRestoreSource.Text.Trim();
        _config.LastRestoreOutputDirectory = _txtRestoreOutput.Text.Trim();
        var settings = _config.Settings;
        settings.EnableJsonDiffEncryption = _chkJsonDiffEncryption.Checked;
        settings.EnableImageReplacement = _chkEnableImageReplacement.Checked;
        settings.UseFixedImageSeed = _chkUseFixedImageSeed.Checked;
        settings.FixedImageSeed = decimal.ToInt32(_numFixedImageSeed.Value);
        var extract = settings.AutoExtract;
        extract.ExtractKeywords = _chkExtractKeywords.Checked;
        extract.ExtractWords = _chkExtractWords.Checked;
        extract.ExtractSentences = _chkExtractSentences.Checked;
        extract.UseKeywordFrequency = _chkKeywordFrequency.Checked;
        extract.UseKeywordTfIdf = _chkKeywordTfIdf.Checked;
        extract.UseKeywordTextRank = _chkKeywordTextRank.Checked;
        extract.ExtractChineseWords = _chkChineseWords.Checked;
        extract.ExtractEnglishWords = _chkEnglishWords.Checked;
        extract.ExtractChineseSentences = _chkChineseSentences.Checked;
        extract.ExtractEnglishSentences = _chkEnglishSentences.Checked;
        extract.ExcludeEmails = _chkExcludeEmails.Checked;
        extract.KeywordCount = decimal.ToInt32(_numKeywordCount.Value);
        extract.WordCount = decimal.ToInt32(_numWordCount.Value);
        extract.SentenceCount = decimal.ToInt32(_numSentenceCount.Value);
        extract.MinChineseLength = decimal.ToInt32(_numMinChineseLength.Value);
        extract.MinEnglishLength = decimal.ToInt32(_numMinEnglishLength.Value);
        extract.SentenceDelimiters = _txtSentenceDelimiters.Text;
    }

    private static void SetNumericValue(NumericUpDown numeric, int value)
    {
        numeric.Value = Math.Max(numeric.Minimum, Math.Min(numeric.Maximum, value));
    }

    private static string ResolveBrowseDirectory(string path)
    {
        var directory = path.Trim();
        while (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            directory = Path.GetDirectoryName(directory) ?? string.Empty;
        }

        return directory;
    }

    private void SetTextAndPersist(TextBox textBox, string value)
    {
        textBox.Text = value;
        TryPersistConfigFromUi();
    }

    private bool PersistPathWithoutNotification(string path, string propertyName)
    {
        var property = typeof(AppConfig).GetProperty(propertyName)!;
        var value = path.Trim();
        if (string.Equals((string?)property.GetValue(_config), value, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            property.SetValue(_config, value);
            _configurationService.Save(_config);
            return true;
        }
        catch (Exception ex)
        {
            _logService.Error("CONFIG_SAVE_FAIL", "保存路径配置失败。", ex.Message);
            return false;
        }
    }

    private bool BeginInvokeIfWindowReady(Action action)
    {
        if (IsDisposed || Disposing)
        {
            return false;
        }

        if (InvokeRequired)
        {
            BeginInvoke(action);
        }
        else
        {
            action();
        }

        return true;
    }

    private void SetReplaceRuntimeStatus(string text)
    {
        BeginInvokeIfWindowReady(() =>
        {
            _lblReplaceRuntime.Text = text;
            FlushReplaceRuntimeUi(true);
        });
    }

    private void SetRestoreRuntimeStatus(string text)
    {
        BeginInvokeIfWindowReady(() =>
        {
            _lblRestoreRuntime.Text = text;
            FlushRestoreRuntimeUi(true);
        });
    }

    private void UpdateReplaceItemProgress(FileProcessProgress value, FileScanItem item, bool updateListProgressOnly)
    {
        UpdateItemProgress(value, item, updateListProgressOnly, "REPLACE_WARN", _replaceProgressThrottle, _replaceItems, _replaceTotalProgress, RefreshReplaceItemRow, UpdateReplaceStatus);
    }

    private void UpdateRestoreItemProgress(FileProcessProgress value, FileScanItem item, bool updateListProgressOnly)
    {
        UpdateItemProgress(value, item, updateListProgressOnly, "RESTORE_WARN", _restoreProgressThrottle, _restoreItems, _restoreTotalProgress, RefreshRestoreItemRow, UpdateRestoreStatus);
    }

    private void UpdateItemProgress(
        FileProcessProgress value,
        FileScanItem item,
        bool updateListProgressOnly,
        string warningEventCode,
        RuntimeProgressThrottle throttle,
        IEnumerable<FileScanItem> items,
        ProgressBar totalProgress,
        Action<FileScanItem?, bool> refreshRow,
        Action<int, int, string, int, int, int, bool> updateStatus)
    {
        LogProcessProgressWarning(warningEventCode, value);
        item.TextOperationCount = value.TextOperationCount;
        item.ImageOperationCount = value.ImageOperationCount;
        if (item.Status == ProcessingStatus.Queued)
        {
            item.Status = ProcessingStatus.Processing;
        }

        if (!throttle.ShouldApply(value.Percent >= 100))
        {
            return;
        }

        refreshRow(item, false);
        if (!updateListProgressOnly)
        {
            var currentHits = value.TextOperationCount + value.ImageOperationCount;
            updateStatus(
                Math.Min(totalProgress.Value + 1, totalProgress.Maximum),
                totalProgress.Maximum,
                value.CurrentRule,
                currentHits,
                SumFinishedHits(items, item) + currentHits,
                value.Percent,
                false);
        }
    }

    private static int SumFinishedHits(IEnumerable<FileScanItem> items, FileScanItem current)
    {
        return items
            .Where(item => item != current && item.Status == ProcessingStatus.Success)
            .Sum(item => item.TextOperationCount + item.ImageOperationCount);
    }

    private void UpdateReplaceFileListProgress(FileScanItem item)
    {
        RefreshReplaceItemRow(item, true);
    }

    private void UpdateRestoreFileListProgress(FileScanItem item)
    {
        RefreshRestoreItemRow(item, true);
    }

    private static string MakeOutputPath(FileScanItem item)
    {
        var directory = Path.GetDirectoryName(item.OutputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        return item.OutputPath;
    }

    private static int GetResultActionCount(FileProcessResult result)
    {
        return result.TextOperationCount + result.ImageOperationCount;
    }
}
