/*
 * Sets up the data grids that list scanned files and edit replacement rules, colors file rows by
 * processing status, and exposes internal hooks that drive the form's replace, restore and
 * auto-extract flows and read back its state. Columns bind by DataPropertyName to FileScanItem or
 * RuleDefinition properties. Checkbox edits are committed at once, so CellValueChanged fires and
 * UpdateActionStates recomputes which buttons are enabled. The hooks write the same text boxes and
 * check boxes a user would, then call the same async methods the UI calls, so those methods take
 * their inputs from the controls. File-item getters hand back copies rather than the bound
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Both the replace and restore grids use this layout, and isRestoreGrid only changes header
    /// texts. Call it once per grid: each call attaches the four handlers again, and a second call
    /// would make every event run its handler twice.
    /// </summary>
    private void ConfigureFileGrid(DataGridView grid, bool isRestoreGrid)
    {
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        // With generation off, binding a list shows only the columns declared below rather than
        // one column for every public property of FileScanItem.
        grid.AutoGenerateColumns = false;
        grid.MultiSelect = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // EditOnEnter puts a cell into edit mode as soon as it becomes current, so one click on
        // the checkbox toggles it.
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Clearing first means a repeat call rebuilds the columns rather than adding a second set.
        grid.Columns.Clear();

        // The checkbox column is the only editable one, since every other column is ReadOnly. A
        // user can change IsSelected through this grid and nothing else.
        var selectionColumn = new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.IsSelected),
            HeaderText = "勾选",
            Width = 60
        };
        grid.Columns.Add(selectionColumn);
        // In the restore grid the header text relabels SourcePath as the replaced file and
        // OutputPath as the restored file. The bound properties stay the same for both grids.
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.SourcePath),
            HeaderText = isRestoreGrid ? "替换后文件路径" : "原始文件路径",
            Width = 360,
            ReadOnly = true
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.OutputPath),
            HeaderText = isRestoreGrid ? "恢复文件路径" : "替换后文件路径",
            Width = 360,
            ReadOnly = true
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.DiffPath),
            HeaderText = "差异文件路径",
            Width = 320,
            ReadOnly = true
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.TextOperationCount),
            HeaderText = isRestoreGrid ? "文本恢复次数" : "文本替换次数",
            Width = 110,
            ReadOnly = true
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.ImageOperationCount),
            HeaderText = isRestoreGrid ? "图片恢复次数" : "图片替换次数",
            Width = 110,
            ReadOnly = true
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(FileScanItem.Status),
            HeaderText = "当前状态",
            Width = 90,
            ReadOnly = true
        });

        // The dirty-state handler commits checkbox clicks, and the value-changed handler then
        // refreshes the button states. The mouse handler supports right-click row selection, and
        // the pre-paint handler colors each row by its Status.
        grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
        grid.CellValueChanged += GridSelection_CellValueChanged;
        grid.CellMouseDown += Grid_CellMouseDownSelectRow;
        grid.RowPrePaint += Grid_RowPrePaint;
    }

    /// <summary>
    /// Unlike the file grid, every rule column is editable, so users change RuleDefinition objects
    /// directly in place.
    /// </summary>
    private void ConfigureRuleGrid(DataGridView grid)
    {
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AutoGenerateColumns = false;
        grid.MultiSelect = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.EditMode = DataGridViewEditMode.EditOnEnter;
        grid.Columns.Clear();

        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.Id),
            HeaderText = "规则 ID",
            Width = 110
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.Name),
            HeaderText = "规则名称",
            Width = 140
        });
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.IsEnabled),
            HeaderText = "启用",
            Width = 60
        });
        // Each combo box lists every member of the enum, and the bound value is matched against
        // those members.
        grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.MatchMode),
            HeaderText = "匹配模式",
            Width = 110,
            DataSource = Enum.GetValues(typeof(RuleMatchMode))
        });
        grid.Columns.Add(new DataGridViewComboBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.Target),
            HeaderText = "目标类型",
            Width = 100,
            DataSource = Enum.GetValues(typeof(RuleTarget)),
            ValueType = typeof(RuleTarget)
        });
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.IsCaseSensitive),
            HeaderText = "区分大小写",
            Width = 90
        });
        grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.IsWholeWord),
            HeaderText = "全字匹配",
            Width = 90
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.SearchText),
            HeaderText = "原文本/表达式",
            Width = 200
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.ReplacementText),
            HeaderText = "新文本/模板",
            Width = 180
        });
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(RuleDefinition.Note),
            HeaderText = "备注",
            Width = 320
        });

        grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
        grid.CellValueChanged += GridSelection_CellValueChanged;
        grid.CellMouseDown += Grid_CellMouseDownSelectRow;
        // The empty handler stops the grid from showing its default error dialog when a cell value
        // cannot be converted or is missing from a combo list.
        grid.DataError += (_, _) => { };
    }

    /// <summary>
    /// A checkbox cell stays dirty until focus leaves it, and until then CellValueChanged does not
    /// fire. Committing at once pushes each toggle to the bound item, so the button states update
    /// straight away. Text cells are left to commit the normal way.
    /// </summary>
    private void Grid_CurrentCellDirtyStateChanged(object? sender, EventArgs e)
    {
        if (sender is DataGridView grid && grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewCheckBoxCell)
        {
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }
    }

    /// <summary>
    /// This runs for a change in any cell, not just the checkbox column, and recomputes every
    /// action state.
    /// </summary>
    private void GridSelection_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        UpdateActionStates();
    }

    /// <summary>
    /// A right-click selects the row under the pointer before a context menu acts on the selection.
    /// Left clicks and header clicks, where RowIndex is -1, are ignored.
    /// </summary>
    private void Grid_CellMouseDownSelectRow(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0)
        {
            return;
        }

        if (sender is not DataGridView grid || e.RowIndex >= grid.Rows.Count)
        {
            return;
        }

        var row = grid.Rows[e.RowIndex];
        // If the clicked row is already selected, the whole multi-row selection is kept, so a
        // context action can apply to all selected rows.
        if (!row.Selected)
        {
            grid.ClearSelection();
            row.Selected = true;
        }

        // A click on the row header gives ColumnIndex -1, and in that case the current cell is
        // left unchanged.
        if (e.ColumnIndex >= 0 && e.ColumnIndex < row.Cells.Count)
        {
            grid.CurrentCell = row.Cells[e.ColumnIndex];
        }
    }

    /// <summary>
    /// The color is set again on every paint, so a change to Status shows on the next repaint. Rows
    /// not bound to a FileScanItem are left as they are.
    /// </summary>
    private void Grid_RowPrePaint(object? sender, DataGridViewRowPrePaintEventArgs e)
    {
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count)
        {
            return;
        }

        if (grid.Rows[e.RowIndex].DataBoundItem is not FileScanItem item)
        {
            return;
        }

        // Any status not listed below, such as a row waiting to be processed, falls back to black.
        // This also resets a row that earlier showed a colored status.
        var color = Color.Black;
        switch (item.Status)
        {
            case ProcessingStatus.Success:
                color = Color.Green;
                break;
            case ProcessingStatus.Failed:
                color = Color.Red;
                break;
            case ProcessingStatus.Processing:
                color = Color.Blue;
                break;
            case ProcessingStatus.Skipped:
                color = Color.Gray;
                break;
        }

        grid.Rows[e.RowIndex].DefaultCellStyle.ForeColor = color;
    }

    /// <summary>
    /// Messages go through _dialogService with this form as the owner.
    /// </summary>
    private DialogResult ShowMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return _dialogService.ShowMessage(this, text, caption, buttons, icon);
    }

    /// <summary>
    /// Writes each argument into the control the replace run reads from, then starts the same batch
    /// routine the Start button uses. The passed executionRuleFile is used for the run, and
    /// ruleFilePath only fills the text box.
    /// </summary>
    internal Task ExecuteReplaceBatchForTestAsync(
        IList<FileScanItem> selectedItems,
        RuleFile executionRuleFile,
        string? sourceRootDirectory,
        string? ruleFilePath,
        bool encryptDiff,
        int? fixedImageSeed)
    {
        // A null argument becomes an empty string, because a text box holds text and never null.
        _txtReplaceSource.Text = sourceRootDirectory ?? string.Empty;
        _txtRuleFile.Text = ruleFilePath ?? string.Empty;
        _chkJsonDiffEncryption.Checked = encryptDiff;
        // The check box records whether a seed was given, and the number box still needs a value
        // inside its range.
        _chkUseFixedImageSeed.Checked = fixedImageSeed is not null;
        // The seed is clamped into the control's range, because setting Value outside Minimum and
        // Maximum would throw. For example, with a range of 1 to 1000, a seed of 5000 becomes
        // 1000, and a null seed becomes 0 and then 1.
        _numFixedImageSeed.Value = Math.Max(
            _numFixedImageSeed.Minimum,
            Math.Min(_numFixedImageSeed.Maximum, fixedImageSeed ?? 0));
        return ExecuteReplaceBatchAsync(selectedItems, executionRuleFile);
    }

    /// <summary>
    /// Fills the restore source and rule file boxes, then runs the restore batch the same way the
    /// Start button does.
    /// </summary>
    internal Task ExecuteRestoreBatchForTestAsync(
        IList<FileScanItem> selectedItems,
        string? replaceRootDirectory,
        string? ruleFilePath)
    {
        _txtRestoreSource.Text = replaceRootDirectory ?? string.Empty;
        _txtRuleFile.Text = ruleFilePath ?? string.Empty;
        return ExecuteRestoreBatchAsync(selectedItems);
    }

    /// <summary>
    /// Sets both folder boxes first, because the rescan reads its directories from them.
    /// </summary>
    internal Task RefreshReplaceScanForTestAsync(string? sourceDirectory, string? outputDirectory)
    {
        _txtReplaceSource.Text = sourceDirectory ?? string.Empty;
        _txtReplaceOutput.Text = outputDirectory ?? string.Empty;
        return RefreshReplaceScanAsync();
    }

    /// <summary>
    /// Passes the replace source box and the replace rescan to ApplySelectedFolderPathAsync, the
    /// same routine a folder selection from the UI goes through.
    /// </summary>
    internal Task ApplyReplaceSourceSelectionForTestAsync(string? selectedPath)
    {
        return ApplySelectedFolderPathAsync(_txtReplaceSource, selectedPath, RefreshReplaceScanAsync);
    }

    internal Task ApplyReplaceOutputSelectionForTestAsync(string? selectedPath)
    {
        return ApplySelectedFolderPathAsync(_txtReplaceOutput, selectedPath, RefreshReplaceScanAsync);
    }

    internal Task RefreshRestoreScanForTestAsync(string? sourceDirectory, string? outputDirectory, string? diffInputFormat)
    {
        _txtRestoreSource.Text = sourceDirectory ?? string.Empty;
        _txtRestoreOutput.Text = outputDirectory ?? string.Empty;
        // The diff input format has to be set before the rescan so that the scan uses it.
        SetRestoreDiffInputFormat(diffInputFormat);
        return RefreshRestoreScanAsync();
    }

    internal Task ApplyRestoreSourceSelectionForTestAsync(string? selectedPath)
    {
        return ApplySelectedFolderPathAsync(_txtRestoreSource, selectedPath, RefreshRestoreScanAsync);
    }

    internal Task ApplyRestoreOutputSelectionForTestAsync(string? selectedPath)
    {
        return ApplySelectedFolderPathAsync(_txtRestoreOutput, selectedPath, RefreshRestoreScanAsync);
    }

    /// <summary>
    /// Changing the diff format alone still triggers a full rescan of the restore lists.
    /// </summary>
    internal Task SetRestoreDiffInputForTestAsync(string? diffInputFormat)
    {
        SetRestoreDiffInputFormat(diffInputFormat);
        return RefreshRestoreScanAsync();
    }

    /// <summary>
    /// Loads the replace items and rules into their bindings, copies them into _ruleFile, and
    /// refreshes the buttons before extraction begins.
    /// </summary>
    internal Task RunAutoExtractForTestAsync(
        IList<FileScanItem> replaceItems,
        IList<RuleDefinition> existingRules,
        AutoExtractSettings? settings)
    {
        ReplaceBinding(_replaceItems, replaceItems ?? Array.Empty<FileScanItem>());
        ReplaceBinding(_rules, existingRules ?? Array.Empty<RuleDefinition>());
        // _ruleFile.Rules gets a new list taken from the current bindings, so it starts out
        // matching the rule grid.
        _ruleFile.Rules = _rules.ToList();
        // A null settings argument keeps the auto-extract settings already in the configuration.
        if (settings is not null)
        {
            _config.Settings.AutoExtract = settings;
            // The settings are pushed back to the UI, so the extraction reads the new values from
            // the controls.
            ApplyConfigToUi();
        }

        UpdateActionStates();
        return RunAutoExtractAsync();
    }

    /// <summary>
    /// Cancels only while a replace is running and its token has not already been cancelled.
    /// Otherwise the call does nothing.
    /// </summary>
    internal void RequestStopReplaceForTest()
    {
        if (_isReplaceRunning && _replaceExecutionCancellation is not null && !_replaceExecutionCancellation.IsCancellationRequested)
        {
            _replaceExecutionCancellation.Cancel();
        }
    }

    internal void RequestStopRestoreForTest()
    {
        if (_isRestoreRunning && _restoreExecutionCancellation is not null && !_restoreExecutionCancellation.IsCancellationRequested)
        {
            _restoreExecutionCancellation.Cancel();
        }
    }

    /// <summary>
    /// Calls the log-write failure handler directly, with this form as the sender.
    /// </summary>
    internal void RaiseLogWriteFailureForTest(LogWriteFailureEventArgs e)
    {
        LogService_WriteFailed(this, e);
    }

    internal void UndoAutoExtractForTest()
    {
        UndoAutoExtract_Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null list loads as empty. The buttons are then recomputed, because start buttons depend on
    /// the items.
    /// </summary>
    internal void LoadReplaceItemsForTest(IList<FileScanItem> items)
    {
        ReplaceBinding(_replaceItems, items ?? Array.Empty<FileScanItem>());
        UpdateActionStates();
    }

    internal void LoadRestoreItemsForTest(IList<FileScanItem> items)
    {
        ReplaceBinding(_restoreItems, items ?? Array.Empty<FileScanItem>());
        UpdateActionStates();
    }

    /// <summary>
    /// Rule changes go through RefreshRuleState rather than only UpdateActionStates.
    /// </summary>
    internal void LoadRulesForTest(IList<RuleDefinition> rules)
    {
        ReplaceBinding(_rules, rules ?? Array.Empty<RuleDefinition>());
        RefreshRuleState();
    }

    /// <summary>
    /// Each of these returns the item texts of the context menu attached to that control.
    /// </summary>
    internal IList<string> LogContextMenuItemsForTest => GetContextMenuTexts(_logBox.ContextMenuStrip);

    internal IList<string> ReplaceContextMenuItemsForTest => GetContextMenuTexts(_gridReplace.ContextMenuStrip);

    internal IList<string> RestoreContextMenuItemsForTest => GetContextMenuTexts(_gridRestore.ContextMenuStrip);

    internal IList<string> RuleContextMenuItemsForTest => GetContextMenuTexts(_gridRules.ContextMenuStrip);

    internal bool IsRuleEditingEnabledForTest => _gridRules.Enabled;

    internal bool IsUndoAutoExtractEnabledForTest => _btnUndoAutoExtract.Enabled;

    internal bool IsAutoExtractEnabledForTest => _btnAutoExtract.Enabled;

    internal bool IsStartReplaceEnabledForTest => _btnStartReplace.Enabled;

    internal bool IsStartRestoreEnabledForTest => _btnStartRestore.Enabled;

    internal bool IsStopReplaceEnabledForTest => _btnStopReplace.Enabled;

    internal bool IsStopRestoreEnabledForTest => _btnStopRestore.Enabled;

    internal string ReplaceRuntimeTextForTest => _lblReplaceRuntime.Text;

    internal string RestoreRuntimeTextForTest => _lblRestoreRuntime.Text;

    internal string RestoreBrowseSourceButtonTextForTest => _btnBrowseRestoreSource.Text;

    internal string RestoreBrowseOutputButtonTextForTest => _btnBrowseRestoreOutput.Text;

    internal string RestoreSelectAllButtonTextForTest => _btnSelectAllRestore.Text;

    internal string RestoreClearButtonTextForTest => _btnClearRestore.Text;

    /// <summary>
    /// This is the width left for the right-hand pane of the split container. For example, a client
    /// width of 1000, a splitter of 4 and a distance of 600 give 396. It is 0 before the container
    /// exists.
    /// </summary>
    internal int SettingsRuleListWidthForTest =>
        _settingsRuleListSplitContainer is null
            ? 0
            : _settingsRuleListSplitContainer.ClientSize.Width - _settingsRuleListSplitContainer.SplitterWidth - _settingsRuleListSplitContainer.SplitterDistance;

    /// <summary>
    /// Clears the applied flag so the initial width is worked out again for the new container
    /// width. It throws if the settings page has not been built.
    /// </summary>
    internal void ApplySettingsRuleListInitialWidthForTest(int width)
    {
        if (_settingsRuleListSplitContainer is null)
        {
            throw new InvalidOperationException("设置页规则列表分隔容器尚未初始化。");
        }

        _settingsRuleListInitialWidthApplied = false;
        _settingsRuleListSplitContainer.Width = width;
        ApplySettingsRuleListInitialWidth(_settingsRuleListSplitContainer);
    }

    internal string SelectedTabTextForTest => _tabControl.SelectedTab?.Text ?? string.Empty;

    /// <summary>
    /// Returns the first entry of SelectedRows if any row is selected, otherwise the row of the
    /// current cell, and -1 if there is neither.
    /// </summary>
    internal int SelectedRuleIndexForTest
    {
        get
        {
            if (_gridRules.SelectedRows.Count > 0)
            {
                return _gridRules.SelectedRows[0].Index;
            }
            return _gridRules.CurrentCell?.RowIndex ?? -1;
        }
    }

    /// <summary>
    /// Each element is passed through a clone method, so the returned list is separate from the
    /// bound list. ReplaceItemsForTest and RestoreItemsForTest return copies of each item.
    /// </summary>
    internal IList<RuleDefinition> RulesForTest => _rules.Select(CloneRule).ToList();

    internal IList<FileScanItem> ReplaceItemsForTest => _replaceItems.Select(CloneFileScanItem).ToList();

    internal IList<FileScanItem> RestoreItemsForTest => _restoreItems.Select(CloneFileScanItem).ToList();

    internal string LogTextForTest => _logBox.Text;

    internal string LogCopyTextForTest => GetAllLogText();

    /// <summary>
    /// A null or empty string adds nothing to the log box.
    /// </summary>
    internal void AppendLogTextForTest(string text)
    {
        if (!string.IsNullOrEmpty(text))
        {
            _logBox.AppendText(text);
        }
    }

    internal void ClearLogsForTest()
    {
        ClearLogBox();
    }

    /// <summary>
    /// The indexes are passed through NormalizeIndexes against the current item count before any
    /// bound item is changed.
    /// </summary>
    internal void SetReplaceItemSelectionForTest(IEnumerable<int> rowIndexes, bool isSelected)
    {
        foreach (var index in NormalizeIndexes(rowIndexes, _replaceItems.Count))
        {
            _replaceItems[index].IsSelected = isSelected;
        }

        UpdateActionStates();
    }

    internal void DeleteReplaceItemsForTest(IEnumerable<int> rowIndexes)
    {
        // Indexes are removed from highest to lowest so earlier removals don't shift the rest. For
        // example, deleting rows 1 and 3 in ascending order would remove row 1, move the old row 3
        // to index 2, and then delete the wrong item.
        foreach (var index in NormalizeIndexes(rowIndexes, _replaceItems.Count).OrderByDescending(item => item))
        {
            _replaceItems.RemoveAt(index);
        }

        UpdateActionStates();
    }

    internal void SetRestoreItemSelectionForTest(IEnumerable<int> rowIndexes, bool isSelected)
    {
        foreach (var index in NormalizeIndexes(rowIndexes, _restoreItems.Count))
        {
            _restoreItems[index].IsSelected = isSelected;
        }

        UpdateActionStates();
    }

    internal void DeleteRestoreItemsForTest(IEnumerable<int> rowIndexes)
    {
        foreach (var index in NormalizeIndexes(rowIndexes, _restoreItems.Count).OrderByDescending(item => item))
        {
            _restoreItems.RemoveAt(index);
        }

        UpdateActionStates();
    }

    /// <summary>
    /// Sets IsEnabled on each chosen rule, then refreshes the rule state the same way a grid edit
    /// would.
    /// </summary>
    internal void SetRuleEnabledForTest(IEnumerable<int> rowIndexes, bool isEnabled)
    {
        foreach (var index in NormalizeIndexes(rowIndexes, _rules.Count))
        {
            _rules[index].IsEnabled = isEnabled;
        }

        RefreshRuleState();
    }

    internal void DeleteRulesForTest(IEnumerable<int> rowIndexes)
    {
        foreach (var index in NormalizeIndexes(rowIndexes, _rules.Count).OrderByDescending(item => item))
        {
            _rules.RemoveAt(index);
        }

        RefreshRuleState();
    }

    /// <summary>
    /// Copies the seven properties the file grids show into a new item, so callers can change the
    /// copy without touching the bound row. A null source gives a default FileScanItem.
    /// </summary>
    private static FileScanItem CloneFileScanItem(FileScanItem source)
    {
        if (source is null)
        {
            return new FileScanItem();
        }

        return new FileScanItem
        {
            IsSelected = source.IsSelected,
            SourcePath = source.SourcePath,
            OutputPath = source.OutputPath,
            DiffPath = source.DiffPath,
            TextOperationCount = source.TextOperationCount,
            ImageOperationCount = source.ImageOperationCount,
            Status = source.Status
        };
    }
}
