/*
 * Supports the main form's rule editing, file-list grids and the replace and restore runs. Before
 * a run, the rule rows are snapshotted into a fresh rule file, validated, logged and, if any issue
 * comes up, confirmed or blocked through a dialog. During a run, the status updaters write
 * progress and text into the controls and repaint them, throttled by shared tick fields unless a
 * forced refresh is asked for. UpdateActionStates is the single place where button, text box and
 * grid enablement is derived from the three running flags, the checked items and the directory
 * validation, so every selection or rule change ends by calling it.
 */
using System.ComponentModel;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Validates a fresh snapshot of the rules and logs every issue. With no issues it returns true
    /// at once; otherwise the user may choose to continue even when errors exist, and the icon only
    /// switches to a warning when the report has errors.
    /// </summary>
    private bool PrepareRuleExecution(out RuleFile executionRuleFile)
    {
        // The snapshot also replaces _ruleFile, so this happens even when the user later declines
        // to run.
        executionRuleFile = CreateExecutionRuleFile();
        RuleValidationReport report = _ruleService.Validate(executionRuleFile);
        foreach (RuleValidationIssue issue in report.Issues)
        {
            LogRuleIssue(issue);
        }

        if (report.Issues.Count == 0)
        {
            return true;
        }

        // One formatted line per issue, joined with newlines, followed by a blank line and the
        // continue prompt.
        string summary = string.Join(Environment.NewLine, report.Issues.Select(_ruleService.FormatIssue));
        string message = summary + Environment.NewLine + Environment.NewLine + "是否继续执行？";
        return ShowMessage(message, "规则执行检查", MessageBoxButtons.YesNo, report.HasErrors ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes;
    }

    /// <summary>
    /// Differs from PrepareRuleExecution only when the report has errors: an OK-only dialog is
    /// shown and false is returned with no choice to continue, while warnings and infos alone still
    /// get the yes/no prompt.
    /// </summary>
    private bool PrepareRuleExecutionWithBlockingErrors(out RuleFile executionRuleFile)
    {
        executionRuleFile = CreateExecutionRuleFile();
        RuleValidationReport report = _ruleService.Validate(executionRuleFile);
        foreach (RuleValidationIssue issue in report.Issues)
        {
            LogRuleIssue(issue);
        }

        if (report.Issues.Count == 0)
        {
            return true;
        }

        string summary = string.Join(Environment.NewLine, report.Issues.Select(_ruleService.FormatIssue));
        if (report.HasErrors)
        {
            ShowMessage(summary + Environment.NewLine + Environment.NewLine + "存在错误，必须先修复后才能执行。", "规则执行检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        string message = summary + Environment.NewLine + Environment.NewLine + "是否继续执行？";
        return ShowMessage(message, "规则执行检查", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
    }

    /// <summary>
    /// Builds the rule file used for a run by copying each bound rule into a new RuleDefinition,
    /// keeping the format and version of the current file.
    /// </summary>
    private RuleFile CreateExecutionRuleFile()
    {
        // EndEdit commits a cell that is still being edited, so a value typed but not yet
        // confirmed is part of the snapshot; it is skipped before the grid has a window handle.
        if (_gridRules.IsHandleCreated)
        {
            _gridRules.EndEdit();
        }

        RuleFile executionRuleFile = new RuleFile
        {
            Format = _ruleFile.Format,
            Version = _ruleFile.Version
        };

        // The copies are independent objects, so edits made in the grid after this call do not
        // change the rules of the snapshot that is run.
        foreach (RuleDefinition item in _rules)
        {
            executionRuleFile.Rules.Add(new RuleDefinition
            {
                Id = item.Id,
                Name = item.Name,
                IsEnabled = item.IsEnabled,
                MatchMode = item.MatchMode,
                Target = item.Target,
                IsCaseSensitive = item.IsCaseSensitive,
                IsWholeWord = item.IsWholeWord,
                SearchText = item.SearchText,
                ReplacementText = item.ReplacementText,
                Note = item.Note
            });
        }

        // After this, _ruleFile.Rules holds the copies rather than the bound rows, until
        // RefreshRuleState or the next call reassigns it.
        _ruleFile = executionRuleFile;
        return executionRuleFile;
    }

    /// <summary>
    /// Copies the UI values into _config and saves it. Any exception is logged and shown, and false
    /// is returned so the caller can stop instead of running with settings that were not saved.
    /// </summary>
    private bool TryPersistConfigFromUi()
    {
        try
        {
            CaptureUiToConfig();
            _configurationService.Save(_config);
            return true;
        }
        catch (Exception ex)
        {
            _logService.Error("CONFIG_SAVE_FAIL", "保存当前配置失败。", ex.Message);
            ShowMessage("保存当前配置失败: " + ex.Message, "WORD 2007 格式调整软件", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// Prepares the replace bars for a new run: the total bar counts files, the file bar counts
    /// percent, and the status text restarts at zero counters.
    /// </summary>
    private void ResetReplaceProgress(int totalCount)
    {
        _replaceTotalProgress.Style = ProgressBarStyle.Blocks;
        // A total of zero or less still gives a Maximum of 1, so Value 0 and later clamped values
        // stay inside the bar's range.
        _replaceTotalProgress.Maximum = Math.Max(totalCount, 1);
        _replaceTotalProgress.Value = 0;
        _replaceFileProgress.Style = ProgressBarStyle.Blocks;
        _replaceFileProgress.Value = 0;
        _lblReplaceRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";
        // Forced, so the reset state is painted right away, bypassing the throttle.
        FlushReplaceRuntimeUi(true);
    }

    private void ResetRestoreProgress(int totalCount)
    {
        _restoreTotalProgress.Style = ProgressBarStyle.Blocks;
        _restoreTotalProgress.Maximum = Math.Max(totalCount, 1);
        _restoreTotalProgress.Value = 0;
        _restoreFileProgress.Style = ProgressBarStyle.Blocks;
        _restoreFileProgress.Value = 0;
        _lblRestoreRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";
        FlushRestoreRuntimeUi(true);
    }

    /// <summary>
    /// Only progress reports flagged as warnings with a non-blank message reach the log; the file
    /// path, when present, goes into the detail field.
    /// </summary>
    private void LogProcessProgressWarning(string eventCode, FileProcessProgress? value)
    {
        if (value == null || !value.IsWarning || string.IsNullOrWhiteSpace(value.Message))
        {
            return;
        }

        string? detail = string.IsNullOrWhiteSpace(value.FilePath) ? null : "文件: " + value.FilePath;
        _logService.Warning(eventCode, value.Message, detail);
    }

    /// <summary>
    /// Clamps the per-file percent into 0..100 before assigning it, since ProgressBar.Value rejects
    /// values outside Minimum..Maximum. A blank rule name is shown as a dash.
    /// </summary>
    private void UpdateReplaceStatus(int currentFile, int totalFiles, string currentRule, int currentFileHits, int totalHits, int filePercent, bool forceRefresh = false)
    {
        _replaceFileProgress.Value = Math.Max(0, Math.Min(filePercent, 100));
        _lblReplaceRuntime.Text = string.Format(
            "当前文件 {0}/{1} | 当前规则 {2} | 当前文件命中 {3} | 累计命中 {4}",
            currentFile,
            totalFiles,
            string.IsNullOrWhiteSpace(currentRule) ? "-" : currentRule,
            currentFileHits,
            totalHits);
        FlushReplaceRuntimeUi(forceRefresh);
    }

    /// <summary>
    /// Final replace status. Example: completedFiles 5, totalFiles 3 gives completed 3, the total
    /// bar set to min(3, Maximum), and file percent 100; totalFiles 0 gives 0/0 and file percent 0.
    /// </summary>
    private void CompleteReplaceRuntimeStatus(int completedFiles, int totalFiles, int totalHits)
    {
        int normalizedTotal = Math.Max(0, totalFiles);
        int normalizedCompleted = Math.Max(0, Math.Min(completedFiles, normalizedTotal));
        // The extra Min guards against a Maximum set from a different total in
        // ResetReplaceProgress.
        _replaceTotalProgress.Value = Math.Min(normalizedCompleted, _replaceTotalProgress.Maximum);
        UpdateReplaceStatus(
            normalizedCompleted,
            normalizedTotal,
            "-",
            0,
            totalHits,
            normalizedTotal > 0 && normalizedCompleted >= normalizedTotal ? 100 : 0,
            true);
    }

    /// <summary>
    /// Same clamping and text layout as UpdateReplaceStatus, applied to the restore controls.
    /// </summary>
    private void UpdateRestoreStatus(int currentFile, int totalFiles, string currentRule, int currentFileHits, int totalHits, int filePercent, bool forceRefresh = false)
    {
        _restoreFileProgress.Value = Math.Max(0, Math.Min(filePercent, 100));
        _lblRestoreRuntime.Text = string.Format(
            "当前文件 {0}/{1} | 当前规则 {2} | 当前文件命中 {3} | 累计命中 {4}",
            currentFile,
            totalFiles,
            string.IsNullOrWhiteSpace(currentRule) ? "-" : currentRule,
            currentFileHits,
            totalHits);
        FlushRestoreRuntimeUi(forceRefresh);
    }

    /// <summary>
    /// Mirrors CompleteReplaceRuntimeStatus for the restore bars, with the same clamping and the
    /// same 100-or-0 rule for the file percent.
    /// </summary>
    private void CompleteRestoreRuntimeStatus(int completedFiles, int totalFiles, int totalHits)
    {
        int normalizedTotal = Math.Max(0, totalFiles);
        int normalizedCompleted = Math.Max(0, Math.Min(completedFiles, normalizedTotal));
        _restoreTotalProgress.Value = Math.Min(normalizedCompleted, _restoreTotalProgress.Maximum);
        UpdateRestoreStatus(
            normalizedCompleted,
            normalizedTotal,
            "-",
            0,
            totalHits,
            normalizedTotal > 0 && normalizedCompleted >= normalizedTotal ? 100 : 0,
            true);
    }

    /// <summary>
    /// A forced flush ignores the throttle and also leaves _lastReplaceRuntimeFlushTick unchanged;
    /// an unforced one repaints at most once per refresh interval.
    /// </summary>
    private void FlushReplaceRuntimeUi(bool forceRefresh)
    {
        if (!forceRefresh && !ShouldRefreshRuntimeUi(ref _lastReplaceRuntimeFlushTick))
        {
            return;
        }

        FlushControl(_replaceFileProgress, forceRefresh);
        FlushControl(_replaceTotalProgress, forceRefresh);
        FlushControl(_lblReplaceRuntime, forceRefresh);
    }

    /// <summary>
    /// Same throttle as the replace side but with its own tick field, so the two tabs never hold
    /// back each other's repaints.
    /// </summary>
    private void FlushRestoreRuntimeUi(bool forceRefresh)
    {
        if (!forceRefresh && !ShouldRefreshRuntimeUi(ref _lastRestoreRuntimeFlushTick))
        {
            return;
        }

        FlushControl(_restoreFileProgress, forceRefresh);
        FlushControl(_restoreTotalProgress, forceRefresh);
        FlushControl(_lblRestoreRuntime, forceRefresh);
    }

    /// <summary>
    /// Shared throttle. The tick is masked to stay non-negative; a stored 0 means never flushed.
    /// Example: last tick 1000 and now 1000 plus the interval minus 1 returns false; at 1000 plus
    /// the interval it returns true and stores the new tick.
    /// </summary>
    private static bool ShouldRefreshRuntimeUi(ref int lastFlushTick)
    {
        int now = Environment.TickCount & int.MaxValue;
        // When the tick count wraps, now drops below the stored tick, the check fails and a
        // refresh is allowed rather than stalling until the counter catches up.
        if (lastFlushTick != 0
            && now >= lastFlushTick
            && now - lastFlushTick < RuntimeUiRefreshIntervalMilliseconds)
        {
            return false;
        }

        lastFlushTick = now;
        return true;
    }

    /// <summary>
    /// A forced update stamps the current tick, so the next unforced update waits a full interval
    /// after it.
    /// </summary>
    private static bool ShouldApplyProgressUpdate(ref int lastProgressTick, bool forceRefresh)
    {
        if (forceRefresh)
        {
            lastProgressTick = Environment.TickCount & int.MaxValue;
            return true;
        }

        return ShouldRefreshRuntimeUi(ref lastProgressTick);
    }

    /// <summary>
    /// Refresh invalidates the control and repaints it at once; Update only paints regions that are
    /// already invalid, which is cheaper for frequent unforced calls. Controls that are disposed or
    /// have no handle are skipped.
    /// </summary>
    private static void FlushControl(Control? control, bool forceRefresh)
    {
        if (control == null || control.IsDisposed || !control.IsHandleCreated)
        {
            return;
        }

        if (forceRefresh)
        {
            control.Refresh();
            return;
        }

        control.Update();
    }

    /// <summary>
    /// Repaints the replace grid row bound to the given item; passes the replace grid and list into
    /// RefreshFileItemRow.
    /// </summary>
    private void RefreshReplaceItemRow(FileScanItem? item, bool forceRefresh = false)
    {
        RefreshFileItemRow(_gridReplace, _replaceItems, item, forceRefresh);
    }

    private void RefreshRestoreItemRow(FileScanItem? item, bool forceRefresh = false)
    {
        RefreshFileItemRow(_gridRestore, _restoreItems, item, forceRefresh);
    }

    /// <summary>
    /// Relies on the grid being bound to items, so an item's list index is its row index; an item
    /// not found or past the row count is not invalidated, but the grid is still flushed.
    /// </summary>
    private static void RefreshFileItemRow(DataGridView grid, BindingList<FileScanItem> items, FileScanItem? item, bool forceRefresh)
    {
        if (grid == null || items == null || item == null || grid.IsDisposed || !grid.IsHandleCreated)
        {
            return;
        }

        int index = items.IndexOf(item);
        if (index >= 0 && index < grid.Rows.Count)
        {
            grid.InvalidateRow(index);
        }

        FlushControl(grid, forceRefresh);
    }

    /// <summary>
    /// Used when a run stops: only Pending and Processing items become Stopped, while finished or
    /// failed items keep their status. Returns how many changed.
    /// </summary>
    private static int MarkRemainingItemsStopped(IEnumerable<FileScanItem> items)
    {
        int stoppedCount = 0;
        foreach (FileScanItem item in items)
        {
            if (item.Status == ProcessingStatus.Pending || item.Status == ProcessingStatus.Processing)
            {
                item.Status = ProcessingStatus.Stopped;
                stoppedCount++;
            }
        }

        return stoppedCount;
    }

    /// <summary>
    /// Any selection other than .bmp, including no selection, reads as .diff.
    /// </summary>
    private string GetSelectedRestoreDiffInputFormat()
    {
        string? selected = _cmbRestoreDiffInput.SelectedItem as string;
        return string.Equals(selected, ".bmp", StringComparison.OrdinalIgnoreCase)
            ? ".bmp"
            : ".diff";
    }

    /// <summary>
    /// Normalises the stored format the same way, so an unknown or null value selects .diff.
    /// </summary>
    private void SetRestoreDiffInputFormat(string? diffInputFormat)
    {
        string normalized = string.Equals(diffInputFormat, ".bmp", StringComparison.OrdinalIgnoreCase)
            ? ".bmp"
            : ".diff";
        _cmbRestoreDiffInput.SelectedItem = normalized;
    }

    /// <summary>
    /// If Load throws, _ruleFile and _rules are left as they were; on success the bound list is
    /// refilled in place so the grid keeps its binding.
    /// </summary>
    private void LoadRuleFile(string filePath)
    {
        try
        {
            _ruleFile = _ruleService.Load(filePath);
            ReplaceBinding(_rules, _ruleFile.Rules);
            _logService.Info("RULE_LOAD", "规则文件已加载。", filePath);
            UpdateActionStates();
        }
        catch (Exception ex)
        {
            _logService.Error("RULE_LOAD_FAIL", "加载规则文件失败。", ex.Message);
            ShowMessage("加载规则文件失败: " + ex.Message, "规则文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Nothing changes when the picker is cancelled; otherwise the chosen path is applied and the
    /// optional refresh is awaited.
    /// </summary>
    private async Task BrowseFolderIntoTextBoxAsync(TextBox textBox, Func<Task>? refreshAsync)
    {
        if (!Presentation.ModernFolderPicker.TrySelectFolder(this, textBox.Text, out string selectedPath))
        {
            return;
        }

        await ApplySelectedFolderPathAsync(textBox, selectedPath, refreshAsync);
    }

    private async Task ApplySelectedFolderPathAsync(TextBox textBox, string? selectedPath, Func<Task>? refreshAsync)
    {
        // A null path clears the box, and the refresh still runs.
        textBox.Text = selectedPath ?? string.Empty;
        if (refreshAsync != null)
        {
            await refreshAsync();
        }
    }

    /// <summary>
    /// Returns the output folder for the preview only when it is non-blank and the scan service
    /// reports no problem with the pair; otherwise an empty string, so the preview shows no output
    /// path.
    /// </summary>
    private string GetReplacePreviewOutputDirectory(string sourceDirectory)
    {
        string outputDirectory = _txtReplaceOutput.Text.Trim();
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return string.Empty;
        }

        IList<string> validationMessages = _fileScanService.ValidateReplaceDirectories(sourceDirectory, outputDirectory);
        return validationMessages.Count == 0 ? outputDirectory : string.Empty;
    }

    /// <summary>
    /// Same rule as GetReplacePreviewOutputDirectory, for the restore folder pair.
    /// </summary>
    private string GetRestorePreviewOutputDirectory(string replaceDirectory)
    {
        string outputDirectory = _txtRestoreOutput.Text.Trim();
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return string.Empty;
        }

        IList<string> validationMessages = _fileScanService.ValidateRestoreDirectories(replaceDirectory, outputDirectory);
        return validationMessages.Count == 0 ? outputDirectory : string.Empty;
    }

    /// <summary>
    /// Collects every reason the replace run cannot start; an empty list is what enables the start
    /// button. The source must be set and exist, the output only set, and the service check of the
    /// pair always runs and is appended last.
    /// </summary>
    private IList<string> GetReplaceExecutionValidationMessages()
    {
        string sourceDirectory = _txtReplaceSource.Text.Trim();
        string outputDirectory = _txtReplaceOutput.Text.Trim();
        List<string> messages = new List<string>();
        if (string.IsNullOrWhiteSpace(sourceDirectory))
        {
            messages.Add("未选择原始文件夹。");
        }
        else if (!Directory.Exists(sourceDirectory))
        {
            messages.Add("原始文件夹不存在。");
        }
        
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            messages.Add("未选择替换文件夹。");
        }

        messages.AddRange(_fileScanService.ValidateReplaceDirectories(sourceDirectory, outputDirectory));
        return messages;
    }

    /// <summary>
    /// Same checks for restore: the replace folder must be set and exist, the recovery folder must
    /// be set, then the service check of the pair is appended.
    /// </summary>
    private IList<string> GetRestoreExecutionValidationMessages()
    {
        string replaceDirectory = _txtRestoreSource.Text.Trim();
        string outputDirectory = _txtRestoreOutput.Text.Trim();
        List<string> messages = new List<string>();
        if (string.IsNullOrWhiteSpace(replaceDirectory))
        {
            messages.Add("未选择替换文件夹。");
        }
        else if (!Directory.Exists(replaceDirectory))
        {
            messages.Add("替换文件夹不存在。");
        }
        
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            messages.Add("未选择恢复文件夹。");
        }

        messages.AddRange(_fileScanService.ValidateRestoreDirectories(replaceDirectory, outputDirectory));
        return messages;
    }

    /// <summary>
    /// Recomputes enablement from the running flags, the checked items and the validation results;
    /// it runs the directory validation on every call.
    /// </summary>
    private void UpdateActionStates()
    {
        bool hasReplaceSelection = _replaceItems.Any(item => item.IsSelected);
        bool hasRestoreSelection = _restoreItems.Any(item => item.IsSelected);
        bool isAnyRunning = _isAutoExtractRunning || _isReplaceRunning || _isRestoreRunning;
        bool isIdle = !isAnyRunning;

        // Equivalent to idle plus at least one checked replace item.
        _btnAutoExtract.Enabled = !_isAutoExtractRunning && !_isReplaceRunning && !_isRestoreRunning && hasReplaceSelection;
        _btnStartReplace.Enabled = isIdle && hasReplaceSelection && GetReplaceExecutionValidationMessages().Count == 0;
        // A single stop button serves both auto extract and replace.
        _btnStopReplace.Enabled = _isAutoExtractRunning || _isReplaceRunning;
        _btnStartRestore.Enabled = isIdle && hasRestoreSelection && GetRestoreExecutionValidationMessages().Count == 0;
        _btnStopRestore.Enabled = _isRestoreRunning;

        _txtReplaceSource.Enabled = isIdle;
        _txtReplaceOutput.Enabled = isIdle;
        _btnBrowseReplaceSource.Enabled = isIdle;
        _btnBrowseReplaceOutput.Enabled = isIdle;
        _btnSelectAllReplace.Enabled = isIdle && _replaceItems.Count > 0;
        _btnClearReplace.Enabled = isIdle && _replaceItems.Count > 0;
        _gridReplace.ReadOnly = isAnyRunning;

        _txtRestoreSource.Enabled = isIdle;
        _txtRestoreOutput.Enabled = isIdle;
        _cmbRestoreDiffInput.Enabled = isIdle;
        _btnBrowseRestoreSource.Enabled = isIdle;
        _btnBrowseRestoreOutput.Enabled = isIdle;
        _btnSelectAllRestore.Enabled = isIdle && _restoreItems.Count > 0;
        _btnClearRestore.Enabled = isIdle && _restoreItems.Count > 0;
        _gridRestore.ReadOnly = isAnyRunning;

        // Because the grid's own Enabled flag feeds in, once a run disables rule editing it stays
        // disabled here until SetRuleEditingEnabled(true) sets the grid enabled again.
        bool canEditRules = !isAnyRunning && _gridRules.Enabled;
        _gridRules.Enabled = canEditRules;
        _txtRuleFile.Enabled = canEditRules;
        _btnOpenRules.Enabled = canEditRules;
        _btnSaveRules.Enabled = canEditRules;
        // Undo is only offered while rule IDs from the last auto extract remain; RefreshRuleState
        // prunes IDs whose rules were deleted.
        _btnUndoAutoExtract.Enabled = canEditRules && _lastAutoExtractRuleIds.Count > 0;
    }

    /// <summary>
    /// Sets the rules grid and text box first, because UpdateActionStates derives the remaining
    /// rule controls from the grid's Enabled flag.
    /// </summary>
    private void SetRuleEditingEnabled(bool enabled)
    {
        _gridRules.Enabled = enabled;
        _txtRuleFile.Enabled = enabled;
        UpdateActionStates();
    }

    /// <summary>
    /// Maps issue severity to the matching log level; any severity other than Error or Warning is
    /// logged as info.
    /// </summary>
    private void LogRuleIssue(RuleValidationIssue issue)
    {
        string message = _ruleService.FormatIssue(issue);
        if (issue.Severity == RuleValidationSeverity.Error)
        {
            _logService.Error("RULE_CHECK", message, null);
        }
        else if (issue.Severity == RuleValidationSeverity.Warning)
        {
            _logService.Warning("RULE_CHECK", message, null);
        }
        else
        {
            _logService.Info("RULE_CHECK", message, null);
        }
    }

    /// <summary>
    /// Sets the checked flag on every item in the list, not only the highlighted rows.
    /// </summary>
    private void SetSelection(IList<FileScanItem> items, bool isSelected)
    {
        foreach (FileScanItem item in items)
        {
            item.IsSelected = isSelected;
        }
        UpdateActionStates();
    }

    /// <summary>
    /// Acts only on highlighted rows; Refresh repaints the check boxes because the items are
    /// changed directly rather than through the grid.
    /// </summary>
    private void SetSelectedFileItems(DataGridView grid, bool isSelected)
    {
        foreach (FileScanItem item in GetSelectedDataBoundItems<FileScanItem>(grid))
        {
            item.IsSelected = isSelected;
        }

        grid.Refresh();
        UpdateActionStates();
    }

    /// <summary>
    /// Removing an item from the bound list also removes its row; the selection is read into a list
    /// first, so these removals do not disturb the loop.
    /// </summary>
    private void DeleteSelectedFileItems(BindingList<FileScanItem> items, DataGridView grid)
    {
        foreach (FileScanItem item in GetSelectedDataBoundItems<FileScanItem>(grid))
        {
            items.Remove(item);
        }

        UpdateActionStates();
    }

    private void SetSelectedRulesEnabled(bool isEnabled)
    {
        foreach (RuleDefinition rule in GetSelectedDataBoundItems<RuleDefinition>(_gridRules))
        {
            rule.IsEnabled = isEnabled;
        }

        RefreshRuleState();
    }

    private void DeleteSelectedRules()
    {
        foreach (RuleDefinition rule in GetSelectedDataBoundItems<RuleDefinition>(_gridRules))
        {
            _rules.Remove(rule);
        }

        RefreshRuleState();
    }

    /// <summary>
    /// Points _ruleFile at the current bound rules and prunes the auto-extract undo list. Example:
    /// undo IDs [a1, B2, c3] with rules a1 and b2 left keeps [a1, B2], since the match ignores
    /// case; rules with blank IDs never match.
    /// </summary>
    private void RefreshRuleState()
    {
        _ruleFile.Rules = _rules.ToList();
        HashSet<string> validRuleIds = new HashSet<string>(
            _rules.Where(item => !string.IsNullOrWhiteSpace(item.Id)).Select(item => item.Id),
            StringComparer.OrdinalIgnoreCase);
        _lastAutoExtractRuleIds = _lastAutoExtractRuleIds.Where(validRuleIds.Contains).ToList();
        _gridRules.Refresh();
        UpdateActionStates();
    }

    /// <summary>
    /// Returns bound items of the highlighted rows in row order; rows whose item is not a T, such
    /// as the new-row placeholder, are dropped. The result is a copy, so callers can change the
    /// grid while looping over it.
    /// </summary>
    private static List<T> GetSelectedDataBoundItems<T>(DataGridView grid) where T : class
    {
        return grid.SelectedRows
            .Cast<DataGridViewRow>()
            .OrderBy(row => row.Index)
            .Select(row => row.DataBoundItem)
            .OfType<T>()
            .ToList();
    }

    /// <summary>
    /// Null input becomes empty. Example: indexes [3, -1, 3, 7, 1] with count 5 yield [1, 3].
    /// </summary>
    private static List<int> NormalizeIndexes(IEnumerable<int> rowIndexes, int count)
    {
        return (rowIndexes ?? Array.Empty<int>())
            .Where(index => index >= 0 && index < count)
            .Distinct()
            .OrderBy(index => index)
            .ToList();
    }

    /// <summary>
    /// Refills the existing BindingList rather than assigning a new one, so controls bound to it
    /// stay bound; each Add raises its own list change.
    /// </summary>
    private static void ReplaceBinding<T>(BindingList<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (T item in source)
        {
            target.Add(item);
        }
    }

    private static void ConfigureNumeric(NumericUpDown numeric, int minimum, int maximum)
    {
        numeric.Minimum = minimum;
        numeric.Maximum = maximum;
        numeric.Width = 120;
    }

    /// <summary>
    /// Two columns: a fixed 90-pixel label and a bar filling the rest. Maximum is set to 100 for
    /// percent values; the total bars get theirs again in the reset methods.
    /// </summary>
    private static Control CreateProgressLine(string labelText, ProgressBar progressBar)
    {
        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            AutoSize = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.Controls.Add(new Label { Text = labelText, Anchor = AnchorStyles.Left, AutoSize = true }, 0, 0);
        progressBar.Dock = DockStyle.Fill;
        progressBar.Maximum = 100;
        layout.Controls.Add(progressBar, 1, 0);
        return layout;
    }

    /// <summary>
    /// Places two label, text box and button triples in columns 0 to 5 of one auto-sized row; only
    /// the text boxes fill their cells.
    /// </summary>
    private static void AddLabeledRow(TableLayoutPanel layout, int rowIndex, string leftLabel, Control leftTextBox, Control leftButton, string rightLabel, Control rightTextBox, Control rightButton)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = leftLabel, Anchor = AnchorStyles.Left, AutoSize = true }, 0, rowIndex);
        leftTextBox.Dock = DockStyle.Fill;
        layout.Controls.Add(leftTextBox, 1, rowIndex);
        layout.Controls.Add(leftButton, 2, rowIndex);
        layout.Controls.Add(new Label { Text = rightLabel, Anchor = AnchorStyles.Left, AutoSize = true }, 3, rowIndex);
        rightTextBox.Dock = DockStyle.Fill;
        layout.Controls.Add(rightTextBox, 4, rowIndex);
        layout.Controls.Add(rightButton, 5, rowIndex);
    }

    /// <summary>
    /// Adds one auto-sized row with two controls, each filling its cell in columns 0 and 1.
    /// </summary>
    private static void AddSettingRow(TableLayoutPanel layout, int rowIndex, Control leftControl, Control rightControl)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        leftControl.Dock = DockStyle.Fill;
        rightControl.Dock = DockStyle.Fill;
        layout.Controls.Add(leftControl, 0, rowIndex);
        layout.Controls.Add(rightControl, 1, rowIndex);
    }
}
