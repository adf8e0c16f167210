/*
 * Runs the form's start-up and closing checks, shows log service entries in the log box, builds
 * the multi-line detail text attached to log entries, and runs the replace and restore candidate
 * scans. On first show, a corrupted configuration is either rebuilt or the form closes, and only
 * then do both scans run. Each scan logs a start entry and a done entry, using the detail
 * builders, and binds its results to the matching item list. Log service events may arrive from
 * worker threads and are moved to the UI thread before they touch _logBox. A failed log write
 * cancels every running task. Closing is refused while any task runs.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using SELVOTEC.Core.Utilities;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The checks run in order: config state first, then the replace scan, then the restore scan,
    /// each awaited in turn, and finally UpdateActionStates. If the user declines to rebuild a
    /// corrupted config, the form closes before any scan starts.
    /// </summary>
    private async void MainForm_Shown(object sender, EventArgs e)
    {
        _logService.Info("APP_START", "程序启动。");
        if (_configurationLoadResult.IsCorrupted)
        {
            var message = "config.json 已损坏或无法解析，当前禁止执行替换、恢复和自动提取。是否重建默认配置？" + Environment.NewLine + _configurationLoadResult.ErrorMessage;
            var result = ShowMessage(message, "配置文件损坏", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result == DialogResult.Yes)
            {
                _config = _configurationService.CreateDefault();
                // The UI is refreshed from the new defaults before saving. Otherwise the closing
                // handler's CaptureUiToConfig would copy the old UI values back over the rebuilt
                // config.
                ApplyConfigToUi();
                _configurationService.Save(_config);
                _logService.Warning("CONFIG_RESET", "配置文件已重建为默认值。", _configurationLoadResult.ErrorMessage);
            }
            else
            {
                _logService.Error("CONFIG_BLOCK", "配置文件损坏且用户拒绝重建默认配置。", _configurationLoadResult.ErrorMessage);
                // This flag is set before Close so that MainForm_FormClosing skips
                // CaptureUiToConfig and Save, leaving the unparsable config.json as it is. The
                // return keeps the scans from running on a form that is closing.
                _skipConfigSaveOnClose = true;
                Close();
                return;
            }
        }
        else if (_configurationLoadResult.IsMissing)
        {
            _logService.Info("CONFIG_DEFAULT", "config.json 不存在，当前使用默认配置。");
        }

        await RefreshReplaceScanAsync();
        await RefreshRestoreScanAsync();
        UpdateActionStates();
    }

    /// <summary>
    /// Closing is cancelled while any of the auto-extract, replace or restore flags is set.
    /// Otherwise the UI state is written back to _config and saved, unless start-up marked the
    /// config as not to be saved. A save exception is shown as a warning, but the close still goes
    /// ahead because e.Cancel stays false.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        if (_isAutoExtractRunning || _isReplaceRunning || _isRestoreRunning)
        {
            e.Cancel = true;
            ShowMessage("当前仍有任务在执行，请先停止任务并等待当前文件处理完成。", "WORD 2007 格式调整软件", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            if (!_skipConfigSaveOnClose)
            {
                CaptureUiToConfig();
                _configurationService.Save(_config);
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"保存配置失败: {ex.Message}", "WORD 2007 格式调整软件", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// When raised off the UI thread, the handler re-queues itself with BeginInvoke and returns, so
    /// all _logBox access happens on the UI thread. The worker does not wait for the box to update.
    /// Success, Warning and Error get their own colors; every other level stays black.
    /// </summary>
    private void LogService_EntryWritten(object? sender, LogEntry entry)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<object?, LogEntry>(LogService_EntryWritten), sender, entry);
            return;
        }

        var color = Color.Black;
        switch (entry.Level)
        {
            case LogLevel.Success:
                color = Color.Green;
                break;
            case LogLevel.Warning:
                color = Color.DarkOrange;
                break;
            case LogLevel.Error:
                color = Color.Red;
                break;
        }

        // The caret is moved to the end before SelectionColor is set, so the color applies to the
        // text about to be appended rather than to whatever was selected. Example header line:
        // "14:03:07 [WARNING] CONFIG_RESET ...".
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.SelectionColor = color;
        _logBox.AppendText($"{entry.Timestamp:HH:mm:ss} [{entry.Level.ToString().ToUpperInvariant()}] {entry.EventCode} {entry.Message}" + Environment.NewLine);
        // The detail is written in black on the lines after the header, each line indented by four
        // spaces, and only when it has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(entry.Detail))
        {
            _logBox.SelectionColor = Color.Black;
            _logBox.AppendText(IndentBlock(entry.Detail) + Environment.NewLine);
        }
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
        FlushLogBox();
    }

    /// <summary>
    /// The failure is written directly into _logBox rather than through _logService, whose file
    /// write is the thing that failed. Like the entry handler, it moves itself to the UI thread
    /// first, so the message box below never blocks the thread that raised the event.
    /// </summary>
    private void LogService_WriteFailed(object? sender, LogWriteFailureEventArgs e)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<object?, LogWriteFailureEventArgs>(LogService_WriteFailed), sender, e);
            return;
        }

        var detail = $"日志文件写入失败，当前日志路径: {e.LogFilePath}{Environment.NewLine}{e.Exception.Message}";
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.SelectionColor = Color.Red;
        _logBox.AppendText($"{DateTime.Now:HH:mm:ss} [ERROR] LOG_WRITE_FAIL 日志文件写入失败" + Environment.NewLine);
        _logBox.SelectionColor = Color.Black;
        _logBox.AppendText(IndentBlock(detail) + Environment.NewLine);
        _logBox.SelectionStart = _logBox.TextLength;
        _logBox.ScrollToCaret();
        FlushLogBox();
        // Each running task whose cancellation source exists and is not already cancelled is
        // signalled, so all three task types stop after their current step. Tasks that are not
        // running are left alone.
        if (_isAutoExtractRunning && _autoExtractCancellation != null && !_autoExtractCancellation.IsCancellationRequested)
        {
            _autoExtractCancellation.Cancel();
        }
        if (_isReplaceRunning && _replaceExecutionCancellation != null && !_replaceExecutionCancellation.IsCancellationRequested)
        {
            _replaceExecutionCancellation.Cancel();
        }
        if (_isRestoreRunning && _restoreExecutionCancellation != null && !_restoreExecutionCancellation.IsCancellationRequested)
        {
            _restoreExecutionCancellation.Cancel();
        }

        ShowMessage("日志文件当前无法继续写入。当前正在处理的文件会在可控状态结束后停止，后续文件不会继续处理。" + Environment.NewLine + detail, "日志异常", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void FlushLogBox()
    {
        FlushControl(_logBox, false);
    }

    private string GetAllLogText()
    {
        return _logBox.Text;
    }

    /// <summary>
    /// Turns CRLF and lone CR into LF, then puts four spaces at the start of every line. Example:
    /// "a\r\nb\rc" becomes "    a", "    b", "    c" joined by Environment.NewLine. Null or
    /// whitespace-only input returns an empty string.
    /// </summary>
    private static string IndentBlock(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Replace("\r\n", "\n").Replace('\r', '\n');
        return "    " + normalized.Replace("\n", Environment.NewLine + "    ");
    }

    /// <summary>
    /// Logs the typed output folder next to the effective one that was resolved from it. A blank
    /// effective value shows up as "&lt;empty&gt;", making it visible when the typed path was not
    /// accepted. TrimEnd removes the newline left by the last AppendKeyValue.
    /// </summary>
    private string BuildReplaceScanStartDetail(string sourceDirectory, string configuredOutputDirectory, string effectiveOutputDirectory)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "原始文件夹", sourceDirectory);
        AppendKeyValue(builder, "替换文件夹(输入)", configuredOutputDirectory);
        AppendKeyValue(builder, "替换文件夹(生效)", effectiveOutputDirectory);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// A null item list counts as 0 and is written as the single "候选项: &lt;empty&gt;" line.
    /// </summary>
    private string BuildReplaceScanDoneDetail(IList<FileScanItem> items)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "候选数量", (items?.Count ?? 0).ToString());
        AppendScanItems(builder, items);
        return builder.ToString().TrimEnd();
    }

    private string BuildRestoreScanStartDetail(string replaceDirectory, string configuredOutputDirectory, string effectiveOutputDirectory, string diffInputFormat)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "替换文件夹", replaceDirectory);
        AppendKeyValue(builder, "恢复文件夹(输入)", configuredOutputDirectory);
        AppendKeyValue(builder, "恢复文件夹(生效)", effectiveOutputDirectory);
        AppendKeyValue(builder, "差异文件格式", diffInputFormat);
        return builder.ToString().TrimEnd();
    }

    private string BuildRestoreScanDoneDetail(IList<FileScanItem> items, string diffInputFormat)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "候选数量", (items?.Count ?? 0).ToString());
        AppendKeyValue(builder, "差异文件格式", diffInputFormat);
        AppendScanItems(builder, items);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Paths and the image-replacement flag are read from the controls at call time, while the
    /// other settings come from the parameters. A null plan writes "0" for each of its counts and
    /// an empty execution list. A null rule file, or one with null Rules, gives a rule count of
    /// "0".
    /// </summary>
    private string BuildReplaceBatchPlanDetail(IList<FileScanItem> selectedItems, BatchExecutionPlan? plan, RuleFile? executionRuleFile, bool encryptDiff, int? fixedImageSeed)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "原始文件夹", _txtReplaceSource.Text.Trim());
        AppendKeyValue(builder, "替换文件夹", _txtReplaceOutput.Text.Trim());
        AppendKeyValue(builder, "规则文件", _txtRuleFile.Text.Trim());
        AppendKeyValue(builder, "差异 JSON 加密", encryptDiff ? "是" : "否");
        AppendKeyValue(builder, "图片替换", _chkEnableImageReplacement.Checked ? "启用" : "禁用");
        AppendKeyValue(builder, "固定图片种子", fixedImageSeed.HasValue ? fixedImageSeed.Value.ToString() : "否");
        AppendKeyValue(builder, "规则总数", executionRuleFile?.Rules == null ? "0" : executionRuleFile.Rules.Count.ToString());
        AppendKeyValue(builder, "勾选文件数", selectedItems == null ? "0" : selectedItems.Count.ToString());
        AppendKeyValue(builder, "实际执行数", plan == null ? "0" : plan.ExecutionItems.Count.ToString());
        AppendKeyValue(builder, "预跳过数", plan == null ? "0" : plan.SkippedItems.Count.ToString());
        AppendKeyValue(builder, "并发度", plan == null ? "0" : plan.DegreeOfParallelism.ToString());

        if (plan != null && plan.SkippedItems.Count > 0)
        {
            builder.AppendLine("预跳过项目:");
            foreach (var skipped in plan.SkippedItems)
            {
                // Each skipped entry is written as a dash line with its source path, followed by
                // indented reason and conflicting-path lines. A null item or blank value is
                // written as "<empty>".
                builder.AppendLine($"- {NormalizeDetailValue(skipped.Item?.SourcePath ?? string.Empty)}");
                AppendKeyValue(builder, "  原因", skipped.Message);
                AppendKeyValue(builder, "  冲突路径", skipped.ConflictingPath);
            }
        }

        builder.AppendLine("执行项目:");
        // With a null plan, null is passed on, and AppendScanItems writes "候选项: <empty>" under the
        // heading.
        AppendScanItems(builder, plan?.ExecutionItems.ToList());
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Same layout as the replace plan detail, but with the diff input format in place of the
    /// encryption, image and seed settings, and with no rule count.
    /// </summary>
    private string BuildRestoreBatchPlanDetail(IList<FileScanItem> selectedItems, BatchExecutionPlan? plan)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "替换文件夹", _txtRestoreSource.Text.Trim());
        AppendKeyValue(builder, "恢复文件夹", _txtRestoreOutput.Text.Trim());
        AppendKeyValue(builder, "差异文件格式", GetSelectedRestoreDiffInputFormat());
        AppendKeyValue(builder, "规则文件", _txtRuleFile.Text.Trim());
        AppendKeyValue(builder, "勾选文件数", selectedItems == null ? "0" : selectedItems.Count.ToString());
        AppendKeyValue(builder, "实际执行数", plan == null ? "0" : plan.ExecutionItems.Count.ToString());
        AppendKeyValue(builder, "预跳过数", plan == null ? "0" : plan.SkippedItems.Count.ToString());
        AppendKeyValue(builder, "并发度", plan == null ? "0" : plan.DegreeOfParallelism.ToString());

        if (plan != null && plan.SkippedItems.Count > 0)
        {
            builder.AppendLine("预跳过项目:");
            foreach (var skipped in plan.SkippedItems)
            {
                builder.AppendLine($"- {NormalizeDetailValue(skipped.Item?.SourcePath ?? string.Empty)}");
                AppendKeyValue(builder, "  原因", skipped.Message);
                AppendKeyValue(builder, "  冲突路径", skipped.ConflictingPath);
            }
        }

        builder.AppendLine("执行项目:");
        AppendScanItems(builder, plan?.ExecutionItems.ToList());
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// These six wrappers fix the operation name and select which sections are written. Start
    /// details leave out result snapshots. Done details add snapshots plus the text and image
    /// counts and BMP path from result (all omitted when result is null). Fail details add
    /// snapshots and the exception.
    /// </summary>
    private string BuildReplaceFileStartDetail(FileScanItem? item, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("替换", item, displayIndex, totalCount, false, null, null, null, null);
    }

    private string BuildReplaceFileDoneDetail(FileScanItem? item, FileProcessResult? result, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("替换", item, displayIndex, totalCount, true, result?.TextOperationCount, result?.ImageOperationCount, result?.BmpPath, null);
    }

    private string BuildReplaceFileFailDetail(FileScanItem? item, Exception exception, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("替换", item, displayIndex, totalCount, true, null, null, null, exception);
    }

    private string BuildRestoreFileStartDetail(FileScanItem? item, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("恢复", item, displayIndex, totalCount, false, null, null, null, null);
    }

    private string BuildRestoreFileDoneDetail(FileScanItem? item, FileProcessResult? result, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("恢复", item, displayIndex, totalCount, true, result?.TextOperationCount, result?.ImageOperationCount, result?.BmpPath, null);
    }

    private string BuildRestoreFileFailDetail(FileScanItem? item, Exception exception, int displayIndex, int totalCount)
    {
        return BuildFileExecutionDetail("恢复", item, displayIndex, totalCount, true, null, null, null, exception);
    }

    /// <summary>
    /// The source file is always snapshotted. Output and diff paths are first written as plain
    /// values. When includeResultFiles is true, they are snapshotted again, so a done or fail entry
    /// records whether those files now exist, along with their size and fingerprint. Each count
    /// line appears only when its value is supplied, and exception details come last.
    /// </summary>
    private string BuildFileExecutionDetail(string operationName, FileScanItem? item, int displayIndex, int totalCount, bool includeResultFiles, int? textOperationCount, int? imageOperationCount, string? bmpPath, Exception? exception)
    {
        var builder = new StringBuilder();
        AppendKeyValue(builder, "操作", operationName);
        AppendKeyValue(builder, "序号", $"{displayIndex}/{totalCount}");
        AppendFileSnapshot(builder, "源文件", item?.SourcePath);
        AppendKeyValue(builder, "目标输出", item?.OutputPath);
        AppendKeyValue(builder, "差异文件", item?.DiffPath);

        if (includeResultFiles)
        {
            // At this point the output or diff file may not have been written yet. In that case
            // the snapshot records "目标输出存在: 否" instead of metadata.
            AppendFileSnapshot(builder, "目标输出", item?.OutputPath);
            AppendFileSnapshot(builder, "差异文件", item?.DiffPath);
            AppendFileSnapshot(builder, "BMP 差异文件", bmpPath);
        }

        if (textOperationCount.HasValue)
        {
            AppendKeyValue(builder, "文本命中/恢复数", textOperationCount.Value.ToString());
        }

        if (imageOperationCount.HasValue)
        {
            AppendKeyValue(builder, "图片命中/恢复数", imageOperationCount.Value.ToString());
        }

        AppendExceptionDetail(builder, exception);
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// At most the first 20 items are listed. For example, 23 items give blocks [1] to [20] and
    /// then "... 其余 3 项省略". A null or empty list writes one "&lt;empty&gt;" line, and a null
    /// builder writes nothing. Each listed item snapshots its source file, including the
    /// fingerprint, so a long list costs one file read per item.
    /// </summary>
    private static void AppendScanItems(StringBuilder builder, IList<FileScanItem>? items)
    {
        if (builder == null || items == null || items.Count == 0)
        {
            builder?.AppendLine("候选项: <empty>");
            return;
        }

        var visibleCount = Math.Min(items.Count, 20);
        for (var index = 0; index < visibleCount; index++)
        {
            var item = items[index];
            builder.AppendLine($"[{index + 1}]");
            AppendFileSnapshot(builder, "  源文件", item?.SourcePath);
            AppendKeyValue(builder, "  目标输出", item?.OutputPath);
            AppendKeyValue(builder, "  差异文件", item?.DiffPath);
            // A null item is written as not selected, and its status is written as "<empty>".
            AppendKeyValue(builder, "  勾选", item != null && item.IsSelected ? "是" : "否");
            AppendKeyValue(builder, "  状态", item?.Status.ToString());
        }

        if (items.Count > visibleCount)
        {
            builder.AppendLine($"... 其余 {items.Count - visibleCount} 项省略");
        }
    }

    /// <summary>
    /// The path line is always written. Existence and metadata lines follow only for a non-blank
    /// path, and metadata only when the file exists. Write times are given in local time and in
    /// UTC, to the millisecond. Any exception from the file checks becomes a single "快照错误" line, so
    /// building a detail string does not throw because of an inaccessible file.
    /// </summary>
    private static void AppendFileSnapshot(StringBuilder builder, string label, string? path)
    {
        if (builder == null)
        {
            return;
        }

        AppendKeyValue(builder, label + "路径", path);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                AppendKeyValue(builder, label + "存在", "否");
                return;
            }

            var fileInfo = new FileInfo(path);
            AppendKeyValue(builder, label + "存在", "是");
            AppendKeyValue(builder, label + "大小(bytes)", fileInfo.Length.ToString());
            AppendKeyValue(builder, label + "属性", fileInfo.Attributes.ToString());
            AppendKeyValue(builder, label + "只读", fileInfo.IsReadOnly ? "是" : "否");
            AppendKeyValue(builder, label + "最后写入时间", fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            AppendKeyValue(builder, label + "最后写入时间(UTC)", fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // The fingerprint catches its own failures, so an unreadable file still keeps the
            // size, attribute and time lines written above.
            AppendKeyValue(builder, label + "SHA256", SafeComputeFileFingerprint(path));
        }
        catch (Exception ex)
        {
            AppendKeyValue(builder, label + "快照错误", ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Records the exception type, the message, and one level of inner exception summary. ToString
    /// is added last; it carries the stack trace and any deeper inner exceptions that the summary
    /// lines do not cover. A null exception adds nothing.
    /// </summary>
    private static void AppendExceptionDetail(StringBuilder builder, Exception? exception)
    {
        if (builder == null || exception == null)
        {
            return;
        }

        AppendKeyValue(builder, "异常类型", exception.GetType().FullName);
        AppendKeyValue(builder, "异常消息", exception.Message);
        if (exception.InnerException != null)
        {
            AppendKeyValue(builder, "内部异常", exception.InnerException.GetType().FullName + ": " + exception.InnerException.Message);
        }

        AppendKeyValue(builder, "异常堆栈", exception.ToString());
    }

    /// <summary>
    /// Every pair ends with a newline, which is why each builder trims the end of its result. A
    /// null key becomes an empty key. A null or blank value becomes "&lt;empty&gt;".
    /// </summary>
    private static void AppendKeyValue(StringBuilder builder, string key, string? value)
    {
        if (builder == null)
        {
            return;
        }

        builder.Append(key ?? string.Empty);
        builder.Append(": ");
        builder.AppendLine(NormalizeDetailValue(value));
    }

    /// <summary>
    /// A blank path returns "&lt;empty&gt;". Any exception is turned into "&lt;unavailable: Type:
    /// message&gt;" instead of being thrown, so a locked or missing file still produces a complete
    /// log line.
    /// </summary>
    private static string SafeComputeFileFingerprint(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "<empty>";
        }

        try
        {
            return HashUtility.ComputeFileSha256Base64(path);
        }
        catch (Exception ex)
        {
            return "<unavailable: " + ex.GetType().Name + ": " + ex.Message + ">";
        }
    }

    /// <summary>
    /// Whitespace-only values also become "&lt;empty&gt;". Other values are returned as they are,
    /// without trimming.
    /// </summary>
    private static string NormalizeDetailValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<empty>" : value!;
    }

    /// <summary>
    /// Clipboard.SetText throws on an empty string, so an empty log is skipped. Any clipboard
    /// exception is ignored and the copy simply does nothing.
    /// </summary>
    private void CopyAllLogs()
    {
        var allText = GetAllLogText();
        if (string.IsNullOrEmpty(allText))
        {
            return;
        }

        try
        {
            Clipboard.SetText(allText);
        }
        catch
        {
        }
    }

    private void ClearLogBox()
    {
        _logBox.Clear();
    }

    /// <summary>
    /// Only the replace and restore tabs trigger a rescan; any other tab does nothing. A cancelled
    /// scan is not treated as an error here.
    /// </summary>
    private async Task RefreshScanOnTabSwitchAsync()
    {
        try
        {
            if (_tabControl.SelectedTab == _replaceTab)
            {
                await RefreshReplaceScanAsync();
            }
            else if (_tabControl.SelectedTab == _restoreTab)
            {
                await RefreshRestoreScanAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Any replace scan still in flight is cancelled before a new token is issued. An older scan
    /// that finishes later sees its own token cancelled and returns without binding, so only the
    /// newest scan's results reach _replaceItems. A blank or missing source folder clears the list
    /// and resets the runtime label to zero counts.
    /// </summary>
    private async Task RefreshReplaceScanAsync()
    {
        _replaceScanCancellation?.Cancel();
        _replaceScanCancellation = new CancellationTokenSource();
        var token = _replaceScanCancellation.Token;

        try
        {
            var source = _txtReplaceSource.Text.Trim();
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            {
                _replaceItems.Clear();
                _lblReplaceRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";
                FlushReplaceRuntimeUi(true);
                UpdateActionStates();
                return;
            }

            var output = GetReplacePreviewOutputDirectory(source);
            // A typed output folder that resolves to a blank effective folder is checked again
            // with ValidateReplaceDirectories, and each message is logged as SCAN_BLOCK. The scan
            // then continues with the blank effective folder.
            if (!string.IsNullOrWhiteSpace(_txtReplaceOutput.Text.Trim()) && string.IsNullOrWhiteSpace(output))
            {
                foreach (var message in _fileScanService.ValidateReplaceDirectories(source, _txtReplaceOutput.Text.Trim()))
                {
                    _logService.Error("SCAN_BLOCK", message);
                }
            }

            _logService.Info("SCAN_START", "开始扫描替换候选文件。",
                BuildReplaceScanStartDetail(source, _txtReplaceOutput.Text.Trim(), output));
            // The rule file is created here on the UI thread before the worker starts, so the scan
            // uses the rules as they stood when the scan began.
            var ruleFile = CreateExecutionRuleFile();
            // The token passed to Task.Run only stops the work if it is cancelled before the work
            // starts. In that case the await throws OperationCanceledException, which is caught
            // below and ignored. A scan that is already running completes, and its results are
            // then discarded by the check below.
            var items = await Task.Run(() => _fileScanService.ScanReplaceCandidates(source, output, ruleFile), token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            // ReplaceBinding is given the current _replaceItems list and the new results, so the
            // replace view shows only this scan's items.
            ReplaceBinding(_replaceItems, items);
            _lblReplaceRuntime.Text = $"当前文件 0/{items.Count} | 当前规则 - | 当前文件命中 0 | 累计命中 0";
            FlushReplaceRuntimeUi(true);
            _logService.Info("SCAN_DONE", $"替换候选文件扫描完成，共 {items.Count} 项。",
                BuildReplaceScanDoneDetail(items));
            UpdateActionStates();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, without the stack trace. The item list and
            // runtime label keep whatever values they had before.
            _logService.Error("SCAN_FAIL", "替换候选文件扫描失败。", ex.Message);
        }
    }

    /// <summary>
    /// Works like RefreshReplaceScanAsync, with its own cancellation source and no rule file. The
    /// diff input format is read once, so the logged format and the scanned format always match.
    /// </summary>
    private async Task RefreshRestoreScanAsync()
    {
        _restoreScanCancellation?.Cancel();
        _restoreScanCancellation = new CancellationTokenSource();
        var token = _restoreScanCancellation.Token;

        try
        {
            var source = _txtRestoreSource.Text.Trim();
            if (string.IsNullOrWhiteSpace(source) || !Directory.Exists(source))
            {
                _restoreItems.Clear();
                _lblRestoreRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";
                FlushRestoreRuntimeUi(true);
                UpdateActionStates();
                return;
            }

            var output = GetRestorePreviewOutputDirectory(source);
            var diffInputFormat = GetSelectedRestoreDiffInputFormat();
            // When a typed restore folder resolves to blank, ValidateRestoreDirectories is called
            // and each message is logged as RESTORE_SCAN_BLOCK. The scan still runs.
            if (!string.IsNullOrWhiteSpace(_txtRestoreOutput.Text.Trim()) && string.IsNullOrWhiteSpace(output))
            {
                foreach (var message in _fileScanService.ValidateRestoreDirectories(source, _txtRestoreOutput.Text.Trim()))
                {
                    _logService.Error("RESTORE_SCAN_BLOCK", message);
                }
            }

            _logService.Info("RESTORE_SCAN_START", "开始扫描恢复候选文件。",
                BuildRestoreScanStartDetail(source, _txtRestoreOutput.Text.Trim(), output, diffInputFormat));
            var items = await Task.Run(() => _fileScanService.ScanRestoreCandidates(source, output, diffInputFormat), token);
            // The result of a restore scan superseded by a newer one is dropped here, so
            // _restoreItems always matches the most recent request.
            if (token.IsCancellationRequested)
            {
                return;
            }

            ReplaceBinding(_restoreItems, items);
            _lblRestoreRuntime.Text = $"当前文件 0/{items.Count} | 当前规则 - | 当前文件命中 0 | 累计命中 0";
            FlushRestoreRuntimeUi(true);
            _logService.Info("RESTORE_SCAN_DONE", $"恢复候选文件扫描完成，共 {items.Count} 项。",
                BuildRestoreScanDoneDetail(items, diffInputFormat));
            UpdateActionStates();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logService.Error("RESTORE_SCAN_FAIL", "恢复候选文件扫描失败。", ex.Message);
        }
    }
}
