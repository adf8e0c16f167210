/*
 * Holds the main form's rule-editing and batch actions: automatic extraction of rule candidates
 * from checked files, loading, saving, adding, moving and undoing rules, and the replace and
 * restore batch runs. Replace and restore use one pattern. Items are reset, the planner splits
 * them into executed and pre-skipped items, and a set of worker tasks each claim the next index
 * with Interlocked.Increment. Each worker runs ProcessFile on the thread pool and posts the
 * counter and grid updates through BeginInvokeIfWindowReady. The running flags and cancellation
 * sources set here are read by the Stop handlers, so the flag for a run is set before its work
 * starts and cleared in a finally block. Undo works only on the ids recorded by the latest
 * AppendAutoExtractRules call.
 */
using System.Collections.Concurrent;
using System.Linq;
using SELVOTEC.App.Presentation;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Extracts candidates from the checked replace-list files, shows them in a preview and appends
    /// the chosen ones as rules. Rule editing is locked for the duration, and the shared Stop
    /// button cancels the run through _autoExtractCancellation.
    /// </summary>
    private async Task RunAutoExtractAsync()
    {
        var selectedFiles = _replaceItems.Where(item => item.IsSelected).Select(item => item.SourcePath).ToList();
        if (selectedFiles.Count == 0)
        {
            ShowMessage("未勾选任何文件，无法执行自动提取。", "自动提取", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Pushes the UI values into _config first, so that _config.Settings.AutoExtract below
        // reflects what the user currently sees.
        CaptureUiToConfig();
        _autoExtractCancellation = new CancellationTokenSource();
        // This flag must be set before the await, because StopReplaceOrAutoExtract_Click checks it
        // first to route the shared Stop button to this run's token instead of a replace batch.
        _isAutoExtractRunning = true;
        SetRuleEditingEnabled(false);
        _btnStopReplace.Enabled = true;
        UpdateActionStates();
        // Math.Max keeps the bar's Maximum at 1 or more, so an empty total cannot leave a zero
        // range.
        _replaceTotalProgress.Maximum = Math.Max(selectedFiles.Count, 1);
        _replaceTotalProgress.Value = 0;
        _replaceFileProgress.Value = 0;
        _logService.Info("EXTRACT_START", $"开始自动提取，勾选文件数={selectedFiles.Count}。");

        try
        {
            // The Progress is built on the UI thread, so its callback runs there. The Value is
            // clamped to the Maximum: Current 5 with Total 3 gives Maximum 3 and Value 3. The file
            // bar runs as a marquee until extraction returns.
            var progress = new Progress<ExtractionProgress>(value =>
            {
                _replaceTotalProgress.Maximum = Math.Max(value.Total, 1);
                _replaceTotalProgress.Value = Math.Min(value.Current, _replaceTotalProgress.Maximum);
                _replaceFileProgress.Style = ProgressBarStyle.Marquee;
                _lblReplaceRuntime.Text = value.Message;
            });

            // The service receives a copy of the rule list made by ToList, so appending rules
            // later does not alter the collection it was given.
            var result = await _autoExtractService.ExtractAsync(
                selectedFiles,
                _config.Settings.AutoExtract,
                _rules.ToList(),
                progress,
                _autoExtractCancellation.Token);

            _replaceFileProgress.Style = ProgressBarStyle.Continuous;
            _replaceFileProgress.Value = 100;

            // Warnings for skipped files are only logged and never shown in a dialog.
            foreach (var warning in result.Warnings)
            {
                _logService.Warning("EXTRACT_SKIP", warning);
            }

            // Returning here still runs the finally block, so the UI is unlocked even when nothing
            // was found.
            if (result.Candidates.Count == 0)
            {
                ShowMessage("未提取到可用项。", "自动提取", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _logService.Info("EXTRACT_DONE", "自动提取完成，但未提取到可用项。");
                return;
            }

            // Any result other than OK appends nothing and leaves the previous undo list
            // untouched.
            var preview = _dialogService.ShowAutoExtractPreview(this, result.Candidates);
            if (preview.DialogResult != DialogResult.OK)
            {
                _logService.Info("EXTRACT_DONE", "自动提取预览已取消，未追加规则。");
                return;
            }

            // A null selection is treated as empty. AppendAutoExtractRules then returns at once
            // and the summary reports zero appended.
            var selectedCandidates = preview.SelectedCandidates ?? Array.Empty<ExtractionCandidate>();
            AppendAutoExtractRules(selectedCandidates);

            // Skipped means extracted but not ticked: 8 extracted with 5 ticked gives 3 skipped.
            var skippedCount = result.Candidates.Count - selectedCandidates.Count;
            var summary = $"自动提取完成。提取={result.Candidates.Count}，追加={selectedCandidates.Count}，跳过={skippedCount}。";
            ShowMessage(summary, "自动提取", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _logService.Info("EXTRACT_DONE", summary);
        }
        catch (OperationCanceledException)
        {
            // A cancel is only logged as a warning and shows no message box.
            _logService.Warning("EXTRACT_CANCEL", "自动提取已停止。");
        }
        catch (Exception ex)
        {
            _logService.Error("EXTRACT_FAIL", "自动提取失败。", ex.ToString());
            ShowMessage($"自动提取失败: {ex.Message}", "自动提取", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on every exit path, including the early returns inside try, so the flag, rule
            // editing and Stop button are always reset.
            _isAutoExtractRunning = false;
            SetRuleEditingEnabled(true);
            _btnStopReplace.Enabled = false;
            _replaceFileProgress.Style = ProgressBarStyle.Continuous;
            UpdateActionStates();
        }
    }

    /// <summary>
    /// Turns each candidate into a rule, records the new ids for undo, validates the whole rule set
    /// and then selects the first new rule in the rules grid. Validation problems are reported but
    /// never roll the rules back.
    /// </summary>
    private void AppendAutoExtractRules(IList<ExtractionCandidate> candidates)
    {
        // Returning before the id list is replaced keeps the earlier batch undoable when nothing
        // was chosen.
        if (candidates.Count == 0)
        {
            return;
        }

        var newRuleIds = new List<string>();
        foreach (var candidate in candidates)
        {
            // A fresh snapshot is taken on every pass, so CreateAutoExtractRule also sees the
            // rules added earlier in this same loop.
            var rule = _ruleService.CreateAutoExtractRule(candidate, _rules.ToList());
            _rules.Add(rule);
            newRuleIds.Add(rule.Id);
        }

        // The list is replaced rather than merged, so Undo only ever removes the rules of the most
        // recent extraction.
        _lastAutoExtractRuleIds = newRuleIds;
        _btnUndoAutoExtract.Enabled = true;

        // Validates a temporary RuleFile that wraps all current rules. Issues use a Warning icon
        // when any is an error and an Information icon otherwise, but the appended rules stay
        // either way.
        var report = _ruleService.Validate(new RuleFile { Rules = _rules.ToList() });
        if (report.Issues.Count > 0)
        {
            var details = string.Join(Environment.NewLine, report.Issues.Select(_ruleService.FormatIssue));
            ShowMessage(details, "规则检查", MessageBoxButtons.OK, report.HasErrors ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            foreach (var issue in report.Issues)
            {
                LogRuleIssue(issue);
            }
        }

        _tabControl.SelectedTab = _settingsTab;
        if (_rules.Count > 0)
        {
            // Searches in _rules order and uses the result as a grid row index, which relies on
            // the grid rows matching _rules one to one.
            var firstNewRuleIndex = _rules.ToList().FindIndex(rule => newRuleIds.Contains(rule.Id));
            if (firstNewRuleIndex >= 0)
            {
                _gridRules.ClearSelection();
                // Guards against a row without cells before CurrentCell is set.
                if (_gridRules.Rows[firstNewRuleIndex].Cells.Count > 0)
                {
                    _gridRules.CurrentCell = _gridRules.Rows[firstNewRuleIndex].Cells[0];
                }
                _gridRules.Rows[firstNewRuleIndex].Selected = true;
                try
                {
                    // An InvalidOperationException raised while scrolling is ignored, so the row
                    // selection made above still stands.
                    _gridRules.FirstDisplayedScrollingRowIndex = firstNewRuleIndex;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    private void OpenRules_Click(object? sender, EventArgs e)
    {
        // Cancelling the dialog leaves the loaded rules and the path box unchanged. The path box
        // is set only after LoadRuleFile returns.
        using var dialog = new OpenFileDialog { Filter = "规则文件 (*.rule)|*.rule|所有文件 (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        LoadRuleFile(dialog.FileName);
        _txtRuleFile.Text = dialog.FileName;
    }

    /// <summary>
    /// Saves to the path in the text box, or asks for one when it is blank. Validation issues are
    /// logged and shown, errors stop the save and mere warnings do not. Any exception is logged
    /// with its message only and reported in a dialog.
    /// </summary>
    private void SaveRules_Click(object? sender, EventArgs e)
    {
        try
        {
            var path = _txtRuleFile.Text.Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                using var dialog = new SaveFileDialog { Filter = "规则文件 (*.rule)|*.rule", DefaultExt = "rule" };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                path = dialog.FileName;
                // The chosen path is written to the box straight away, so it stays there even if
                // validation later stops the save.
                _txtRuleFile.Text = path;
            }

            // Copies the current rules into _ruleFile before validating, so the saved file matches
            // the grid while _ruleFile's other properties are kept.
            _ruleFile.Rules = _rules.ToList();
            var report = _ruleService.Validate(_ruleFile);
            foreach (var issue in report.Issues)
            {
                LogRuleIssue(issue);
            }
            if (report.Issues.Count > 0)
            {
                var details = string.Join(Environment.NewLine, report.Issues.Select(_ruleService.FormatIssue));
                ShowMessage(details, "规则检查", MessageBoxButtons.OK, report.HasErrors ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                if (report.HasErrors)
                {
                    return;
                }
            }

            _ruleService.Save(path, _ruleFile);
            _logService.Info("RULE_SAVE", "规则文件已保存。", path);
        }
        catch (Exception ex)
        {
            _logService.Error("RULE_SAVE_FAIL", "保存规则文件失败。", ex.Message);
            ShowMessage($"保存规则文件失败: {ex.Message}", "规则文件", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Removes every rule whose Id is in the last auto-extract list, then clears that list and
    /// disables the Undo button.
    /// </summary>
    private void UndoAutoExtract_Click(object? sender, EventArgs e)
    {
        if (_lastAutoExtractRuleIds.Count == 0)
        {
            return;
        }

        // The loop walks backwards so that RemoveAt never shifts an index not yet visited. If
        // several rules share a recorded id, all of them are removed.
        for (var index = _rules.Count - 1; index >= 0; index--)
        {
            if (_lastAutoExtractRuleIds.Contains(_rules[index].Id))
            {
                _rules.RemoveAt(index);
            }
        }

        // The logged count is the size of the recorded id list, which is larger than the number
        // removed if some of those rules had already been deleted by hand.
        _logService.Info("EXTRACT_UNDO", $"已撤销最近一次自动提取追加的 {_lastAutoExtractRuleIds.Count} 条规则。");
        _lastAutoExtractRuleIds.Clear();
        _btnUndoAutoExtract.Enabled = false;
    }

    private void AddRule_Click(object? sender, EventArgs e)
    {
        // Starts at Count+1 and moves up until "MR" plus a four-digit number is unused. With three
        // rules and MR0004 taken, 4 fails and 5 gives MR0005 with the name MANUAL-0005. Past 9999,
        // the format simply prints more digits.
        var nextIndex = _rules.Count + 1;
        while (_rules.Any(rule => rule.Id == "MR" + nextIndex.ToString("0000")))
        {
            nextIndex++;
        }

        _rules.Add(new RuleDefinition
        {
            Id = "MR" + nextIndex.ToString("0000"),
            Name = "MANUAL-" + nextIndex.ToString("0000"),
            IsEnabled = true,
            MatchMode = RuleMatchMode.Template,
            Target = RuleTarget.Both,
            Note = string.Empty
        });
    }

    private void DeleteRule_Click(object? sender, EventArgs e)
    {
        DeleteSelectedRules();
    }

    private void MoveRuleUp_Click(object? sender, EventArgs e)
    {
        MoveCurrentRule(-1);
    }

    private void MoveRuleDown_Click(object? sender, EventArgs e)
    {
        MoveCurrentRule(1);
    }

    /// <summary>
    /// Moves the grid's current rule one place. The grid row index is used directly as the _rules
    /// index. Moves that would leave the list, such as up from row 0 (new index -1), return without
    /// change.
    /// </summary>
    private void MoveCurrentRule(int delta)
    {
        if (_gridRules.CurrentRow == null) return;
        var oldIndex = _gridRules.CurrentRow.Index;
        var newIndex = oldIndex + delta;
        if (oldIndex < 0 || newIndex < 0 || newIndex >= _rules.Count) return;

        var rule = _rules[oldIndex];
        // After RemoveAt, inserting at oldIndex+delta swaps the rule with its neighbour: moving
        // index 2 down puts it at 3 and the old index-3 rule at 2.
        _rules.RemoveAt(oldIndex);
        _rules.Insert(newIndex, rule);
        _gridRules.ClearSelection();
        _gridRules.Rows[newIndex].Selected = true;
    }

    /// <summary>
    /// Checks run in order: no other batch running, config saved, files checked, execution
    /// validation, rule preparation with blocking errors, and confirmation for empty replacements.
    /// Any failed check returns before anything changes.
    /// </summary>
    private async void StartReplaceExecution_Click(object? sender, EventArgs e)
    {
        // Replace and restore share both flags, so the two batch types never run at the same time.
        if (_isReplaceRunning || _isRestoreRunning) return;
        if (!TryPersistConfigFromUi())
        {
            return;
        }

        var selectedItems = _replaceItems.Where(item => item.IsSelected).ToList();
        if (selectedItems.Count == 0)
        {
            ShowMessage("未勾选任何替换文件。", "开始替换", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var validationMessages = GetReplaceExecutionValidationMessages();
        if (validationMessages.Count > 0)
        {
            foreach (var message in validationMessages)
            {
                _logService.Error("REPLACE_BLOCK", message);
            }
            ShowMessage(string.Join(Environment.NewLine, validationMessages), "开始替换", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The RuleFile passed to the batch comes from this preparation step. If it reports
        // blocking errors, nothing runs.
        if (!PrepareRuleExecutionWithBlockingErrors(out var executionRuleFile)) return;

        // Counts enabled rules in _rules whose ReplacementText is null or empty. Whitespace-only
        // text does not count, and a "No" answer cancels the run.
        var emptyReplacementRules = _rules
            .Where(rule => rule.IsEnabled && string.IsNullOrEmpty(rule.ReplacementText))
            .ToList();
        if (emptyReplacementRules.Count > 0)
        {
            var warning = $"当前存在 {emptyReplacementRules.Count} 条启用规则的替换文本为空，执行后会删除命中的原始内容。是否继续？";
            if (ShowMessage(warning, "强提示", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
        }

        await ExecuteReplaceBatchAsync(selectedItems, executionRuleFile);
    }

    /// <summary>
    /// Same checks as replace, but with no rule preparation, because restore passes an empty
    /// RuleFile to ProcessFile.
    /// </summary>
    private async void StartRestoreExecution_Click(object? sender, EventArgs e)
    {
        if (_isReplaceRunning || _isRestoreRunning) return;
        if (!TryPersistConfigFromUi())
        {
            return;
        }

        var selectedItems = _restoreItems.Where(item => item.IsSelected).ToList();
        if (selectedItems.Count == 0)
        {
            ShowMessage("未勾选任何恢复文件。", "开始恢复", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var validationMessages = GetRestoreExecutionValidationMessages();
        if (validationMessages.Count > 0)
        {
            foreach (var message in validationMessages)
            {
                _logService.Error("RESTORE_BLOCK", message);
            }
            ShowMessage(string.Join(Environment.NewLine, validationMessages), "开始恢复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        await ExecuteRestoreBatchAsync(selectedItems);
    }

    /// <summary>
    /// The shared Stop button cancels auto extraction first. Otherwise it cancels a replace run
    /// only if that has not been requested already, so the stop warning is logged once.
    /// </summary>
    private void StopReplaceOrAutoExtract_Click(object? sender, EventArgs e)
    {
        if (_isAutoExtractRunning)
        {
            _autoExtractCancellation?.Cancel();
            return;
        }

        // After a cancel, workers claim no further files, while the file in progress still
        // receives the token through ProcessFile.
        if (_isReplaceRunning && _replaceExecutionCancellation is { } cancellation && !cancellation.IsCancellationRequested)
        {
            cancellation.Cancel();
            _logService.Warning("REPLACE_STOP", "已请求停止替换任务，当前文件完成后停止。");
        }
    }

    /// <summary>
    /// Cancels the restore run once, under the same rule as the replace branch of the shared Stop
    /// handler.
    /// </summary>
    private void StopRestore_Click(object? sender, EventArgs e)
    {
        if (_isRestoreRunning && _restoreExecutionCancellation is { } cancellation && !cancellation.IsCancellationRequested)
        {
            cancellation.Cancel();
            _logService.Warning("RESTORE_STOP", "已请求停止恢复任务，当前文件完成后停止。");
        }
    }

    /// <summary>
    /// Runs the replace batch with parallel workers and then reports a summary. The totals are
    /// success + failed + stopped, and pre-skipped items count as failed.
    /// </summary>
    private async Task ExecuteReplaceBatchAsync(IList<FileScanItem> selectedItems, RuleFile executionRuleFile)
    {
        // The source of the previous run is disposed before a new one is made, so each batch has
        // its own token.
        _replaceExecutionCancellation?.Dispose();
        _replaceExecutionCancellation = new CancellationTokenSource();
        _isReplaceRunning = true;
        SetRuleEditingEnabled(false);
        // Both options are read once on the UI thread before the workers start, so every file uses
        // the same settings. decimal.ToInt32 truncates the seed toward zero.
        var encryptDiff = _chkJsonDiffEncryption.Checked;
        var fixedImageSeed = _chkUseFixedImageSeed.Checked ? (int?)decimal.ToInt32(_numFixedImageSeed.Value) : null;
        foreach (var item in selectedItems)
        {
            item.Status = ProcessingStatus.Pending;
            item.TextOperationCount = 0;
            item.ImageOperationCount = 0;
        }
        ResetReplaceProgress(selectedItems.Count);
        UpdateActionStates();
        // The planner gets the processor count and returns the items to run, the pre-skipped
        // items, a degree of parallelism and a serial flag that the log message reports.
        var plan = _batchExecutionPlanner.CreatePlan(selectedItems, Environment.ProcessorCount);
        var executionItems = plan.ExecutionItems.ToList();
        // Maps each executed item to its 1-based position for messages. ToDictionary throws if the
        // same item appears twice.
        var displayOrder = executionItems
            .Select((item, index) => new { item, index })
            .ToDictionary(entry => entry.item, entry => entry.index + 1);
        var successCount = 0;
        var failedCount = 0;
        var stoppedCount = 0;
        var totalHits = 0;
        var completedCount = 0;
        // Starting at -1 makes the first Interlocked.Increment return index 0.
        var nextExecutionIndex = -1;

        // Pre-skipped items count as failed and completed before any worker starts: with 10
        // selected and 2 skipped, the bar shows 2/10 at once.
        foreach (var skipped in plan.SkippedItems)
        {
            skipped.Item.Status = ProcessingStatus.Skipped;
            RefreshReplaceItemRow(skipped.Item, forceRefresh: true);
            failedCount++;
            completedCount++;
            _replaceTotalProgress.Value = Math.Min(completedCount, _replaceTotalProgress.Maximum);
            FlushReplaceRuntimeUi(forceRefresh: true);
            _logService.Warning("REPLACE_BATCH_SKIP", skipped.Message, $"源文件: {skipped.Item.SourcePath}{Environment.NewLine}冲突路径: {skipped.ConflictingPath}");
        }

        try
        {
            _logService.Info(
                "REPLACE_BATCH_PLAN",
                $"替换批处理开始。勾选={selectedItems.Count}，执行={executionItems.Count}，预跳过={plan.SkippedItems.Count}，并发度={plan.DegreeOfParallelism}{(plan.RequiresSerialExecution ? "（包含 .doc，已退回串行）" : string.Empty)}。",
                BuildReplaceBatchPlanDetail(selectedItems, plan, executionRuleFile, encryptDiff, fixedImageSeed));

            // Starts Math.Max(DegreeOfParallelism, 1) workers. Each claims indexes atomically, so
            // every item is processed at most once. A worker stops when the indexes run out, on
            // cancellation, or when BeginInvokeIfWindowReady returns false.
            var workers = Enumerable.Range(0, Math.Max(plan.DegreeOfParallelism, 1))
                .Select(async _ =>
                {
                    while (!_replaceExecutionCancellation.IsCancellationRequested)
                    {
                        var currentExecutionIndex = Interlocked.Increment(ref nextExecutionIndex);
                        if (currentExecutionIndex >= executionItems.Count)
                        {
                            return;
                        }

                        var item = executionItems[currentExecutionIndex];
                        // The Queued status is set only inside the posted callback, and only if no
                        // cancel arrived meanwhile.
                        if (!BeginInvokeIfWindowReady(() =>
                        {
                            if (!_replaceExecutionCancellation.IsCancellationRequested)
                            {
                                item.Status = ProcessingStatus.Queued;
                                RefreshReplaceItemRow(item);
                            }
                        }))
                        {
                            return;
                        }

                        // Falls back to the claimed index + 1 if the item has no display order.
                        var order = displayOrder.TryGetValue(item, out var mappedOrder)
                            ? mappedOrder
                            : currentExecutionIndex + 1;

                        SetReplaceRuntimeStatus($"{RuntimeWorkerPrefix}正在处理 ({order}/{executionItems.Count}): {item.FileName}");
                        _logService.Info("REPLACE_FILE_START", $"开始替换: {item.FileName}", BuildReplaceFileStartDetail(item, order, executionItems.Count));
                        // With more than one worker, updateListProgressOnly is true, so per-file
                        // progress only updates the list.
                        var progress = new Progress<FileProcessProgress>(value => UpdateReplaceItemProgress(value, item, updateListProgressOnly: plan.DegreeOfParallelism > 1));
                        // ProcessFile runs on the thread pool, and the counters are changed only
                        // inside the callback posted below, never on that thread.
                        var result = await Task.Run(
                            () => _documentProcessingService.ProcessFile(
                                item,
                                executionRuleFile,
                                MakeOutputPath(item),
                                OperationType.Replace,
                                progress,
                                _replaceExecutionCancellation.Token,
                                encryptDiff,
                                fixedImageSeed));

                        // A success adds its action count to totalHits. A stopped status, or a
                        // message containing 停止, counts as stopped. Anything else counts as failed
                        // and is logged with result.Exception, or with an
                        // InvalidOperationException built from the message.
                        if (!BeginInvokeIfWindowReady(() =>
                        {
                            if (result.Success)
                            {
                                totalHits += GetResultActionCount(result);
                            }

                            UpdateReplaceFileListProgress(item);
                            completedCount++;
                            _replaceTotalProgress.Value = Math.Min(completedCount, _replaceTotalProgress.Maximum);

                            if (result.Success)
                            {
                                successCount++;
                                _logService.Success("REPLACE_FILE_DONE", $"替换完成: {item.FileName}", BuildReplaceFileDoneDetail(item, result, order, executionItems.Count));
                            }
                            else if (item.Status == ProcessingStatus.Stopped || result.Message.Contains("停止"))
                            {
                                item.Status = ProcessingStatus.Stopped;
                                stoppedCount++;
                                RefreshReplaceItemRow(item, forceRefresh: true);
                            }
                            else
                            {
                                failedCount++;
                                _logService.Error("REPLACE_FILE_FAIL", $"替换失败: {item.FileName}，{result.Message}", BuildReplaceFileFailDetail(item, result.Exception ?? new InvalidOperationException(result.Message), order, executionItems.Count));
                            }

                            FlushControl(_gridReplace, forceRefresh: true);
                            FlushReplaceRuntimeUi(forceRefresh: true);
                        }))
                        {
                            return;
                        }
                    }
                })
                .ToArray();

            await Task.WhenAll(workers);

            // After a cancel, items still Pending or Queued are marked stopped and completedCount
            // is recomputed. With 10 selected, 2 skipped, 3 succeeded and 1 stopped, 4 remain, so
            // stopped is 5 and completed is min(10, 10) = 10.
            if (_replaceExecutionCancellation.IsCancellationRequested)
            {
                stoppedCount += MarkRemainingItemsStopped(selectedItems.Where(item =>
                    item.Status == ProcessingStatus.Pending ||
                    item.Status == ProcessingStatus.Queued));
                completedCount = Math.Min(selectedItems.Count, successCount + failedCount + stoppedCount);
                _replaceTotalProgress.Value = Math.Min(completedCount, _replaceTotalProgress.Maximum);
                FlushControl(_gridReplace, forceRefresh: true);
                FlushReplaceRuntimeUi(forceRefresh: true);
            }
        }
        finally
        {
            // Without a catch, an exception still resets the flags here but skips the summary
            // below.
            _isReplaceRunning = false;
            _replaceFileProgress.Style = ProgressBarStyle.Continuous;
            _btnStopReplace.Enabled = false;
            SetRuleEditingEnabled(true);
            UpdateActionStates();
        }

        // The forced collection and the finalizer wait run on the thread pool, so the UI thread is
        // not held while finalizers run.
        await Task.Run(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        });

        CompleteReplaceRuntimeStatus(successCount + failedCount + stoppedCount, selectedItems.Count, totalHits);
        var summary = $"替换完成。成功 {successCount}，失败 {failedCount}，停止 {stoppedCount}，累计命中 {totalHits}。";
        _logService.Info("REPLACE_DONE", summary);
        // The warning icon appears when failedCount is above 0, which includes pre-skipped items.
        ShowMessage(summary, "开始替换", MessageBoxButtons.OK, failedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // The restore list is rescanned after a replace batch; a restore batch has no matching
        // step.
        await RefreshRestoreScanAsync();
    }

    /// <summary>
    /// Mirrors ExecuteReplaceBatchAsync with the restore controls and _btnStopRestore. It passes an
    /// empty RuleFile with no encryption or seed options and ends without a rescan.
    /// </summary>
    private async Task ExecuteRestoreBatchAsync(IList<FileScanItem> selectedItems)
    {
        _restoreExecutionCancellation?.Dispose();
        _restoreExecutionCancellation = new CancellationTokenSource();
        _isRestoreRunning = true;
        SetRuleEditingEnabled(false);
        foreach (var item in selectedItems)
        {
            item.Status = ProcessingStatus.Pending;
            item.TextOperationCount = 0;
            item.ImageOperationCount = 0;
        }
        ResetRestoreProgress(selectedItems.Count);
        UpdateActionStates();
        var plan = _batchExecutionPlanner.CreatePlan(selectedItems, Environment.ProcessorCount);
        var executionItems = plan.ExecutionItems.ToList();
        var displayOrder = executionItems
            .Select((item, index) => new { item, index })
            .ToDictionary(entry => entry.item, entry => entry.index + 1);
        var successCount = 0;
        var failedCount = 0;
        var stoppedCount = 0;
        var totalHits = 0;
        var completedCount = 0;
        var nextExecutionIndex = -1;

        foreach (var skipped in plan.SkippedItems)
        {
            skipped.Item.Status = ProcessingStatus.Skipped;
            RefreshRestoreItemRow(skipped.Item, forceRefresh: true);
            failedCount++;
            completedCount++;
            _restoreTotalProgress.Value = Math.Min(completedCount, _restoreTotalProgress.Maximum);
            FlushRestoreRuntimeUi(forceRefresh: true);
            _logService.Warning("RESTORE_BATCH_SKIP", skipped.Message, $"源文件: {skipped.Item.SourcePath}{Environment.NewLine}冲突路径: {skipped.ConflictingPath}");
        }

        try
        {
            _logService.Info(
                "RESTORE_BATCH_PLAN",
                $"恢复批处理开始。勾选={selectedItems.Count}，执行={executionItems.Count}，预跳过={plan.SkippedItems.Count}，并发度={plan.DegreeOfParallelism}{(plan.RequiresSerialExecution ? "（包含 .doc，已退回串行）" : string.Empty)}。",
                BuildRestoreBatchPlanDetail(selectedItems, plan));

            var workers = Enumerable.Range(0, Math.Max(plan.DegreeOfParallelism, 1))
                .Select(async _ =>
                {
                    while (!_restoreExecutionCancellation.IsCancellationRequested)
                    {
                        var currentExecutionIndex = Interlocked.Increment(ref nextExecutionIndex);
                        if (currentExecutionIndex >= executionItems.Count)
                        {
                            return;
                        }

                        var item = executionItems[currentExecutionIndex];
                        if (!BeginInvokeIfWindowReady(() =>
                        {
                            if (!_restoreExecutionCancellation.IsCancellationRequested)
                            {
                                item.Status = ProcessingStatus.Queued;
                                RefreshRestoreItemRow(item);
                            }
                        }))
                        {
                            return;
                        }

                        var order = displayOrder.TryGetValue(item, out var mappedOrder)
                            ? mappedOrder
                            : currentExecutionIndex + 1;

                        SetRestoreRuntimeStatus($"{RuntimeWorkerPrefix}正在处理 ({order}/{executionItems.Count}): {item.FileName}");
                        _logService.Info("RESTORE_FILE_START", $"开始恢复: {item.FileName}", BuildRestoreFileStartDetail(item, order, executionItems.Count));
                        var progress = new Progress<FileProcessProgress>(value => UpdateRestoreItemProgress(value, item, updateListProgressOnly: plan.DegreeOfParallelism > 1));
                        // Restore is given a new, empty RuleFile, so no rules take part in this
                        // call.
                        var result = await Task.Run(
                            () => _documentProcessingService.ProcessFile(item, new RuleFile(), MakeOutputPath(item), OperationType.Restore, progress, _restoreExecutionCancellation.Token));

                        if (!BeginInvokeIfWindowReady(() =>
                        {
                            if (result.Success)
                            {
                                totalHits += GetResultActionCount(result);
                            }

                            UpdateRestoreFileListProgress(item);
                            completedCount++;
                            _restoreTotalProgress.Value = Math.Min(completedCount, _restoreTotalProgress.Maximum);

                            if (result.Success)
                            {
                                successCount++;
                                _logService.Success("RESTORE_FILE_DONE", $"恢复完成: {item.FileName}", BuildRestoreFileDoneDetail(item, result, order, executionItems.Count));
                            }
                            else if (item.Status == ProcessingStatus.Stopped || result.Message.Contains("停止"))
                            {
                                item.Status = ProcessingStatus.Stopped;
                                stoppedCount++;
                                RefreshRestoreItemRow(item, forceRefresh: true);
                            }
                            else
                            {
                                failedCount++;
                                _logService.Error("RESTORE_FILE_FAIL", $"恢复失败: {item.FileName}，{result.Message}", BuildRestoreFileFailDetail(item, result.Exception ?? new InvalidOperationException(result.Message), order, executionItems.Count));
                            }

                            FlushControl(_gridRestore, forceRefresh: true);
                            FlushRestoreRuntimeUi(forceRefresh: true);
                        }))
                        {
                            return;
                        }
                    }
                })
                .ToArray();

            await Task.WhenAll(workers);

            if (_restoreExecutionCancellation.IsCancellationRequested)
            {
                stoppedCount += MarkRemainingItemsStopped(selectedItems.Where(item =>
                    item.Status == ProcessingStatus.Pending ||
                    item.Status == ProcessingStatus.Queued));
                completedCount = Math.Min(selectedItems.Count, successCount + failedCount + stoppedCount);
                _restoreTotalProgress.Value = Math.Min(completedCount, _restoreTotalProgress.Maximum);
                FlushControl(_gridRestore, forceRefresh: true);
                FlushRestoreRuntimeUi(forceRefresh: true);
            }
        }
        finally
        {
            _isRestoreRunning = false;
            _restoreFileProgress.Style = ProgressBarStyle.Continuous;
            _btnStopRestore.Enabled = false;
            SetRuleEditingEnabled(true);
            UpdateActionStates();
        }

        // Same thread-pool collection as after a replace batch, run before the restore summary is
        // shown.
        await Task.Run(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        });

        CompleteRestoreRuntimeStatus(successCount + failedCount + stoppedCount, selectedItems.Count, totalHits);
        var summary = $"恢复完成。成功 {successCount}，失败 {failedCount}，停止 {stoppedCount}，累计命中 {totalHits}。";
        _logService.Info("RESTORE_DONE", summary);
        ShowMessage(summary, "开始恢复", MessageBoxButtons.OK, failedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
}
