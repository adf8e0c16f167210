using System.ComponentModel;
using System.Drawing;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using SELVOTEC.App.Presentation;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    private readonly ConfigurationService _configurationService;
    private readonly LogService _logService;
    private readonly FileScanService _fileScanService;
    private readonly RuleService _ruleService;
    private readonly AutoExtractService _autoExtractService;
    private readonly IDocumentProcessingService _documentProcessingService;
    private readonly IUserDialogService _dialogService;
    private readonly BatchExecutionPlanner _batchExecutionPlanner = new();

    private readonly BindingList<FileScanItem> _replaceItems = [];
    private readonly BindingList<FileScanItem> _restoreItems = [];
    private readonly BindingList<RuleDefinition> _rules = [];
    private readonly TabControl _tabControl = new();
    private readonly TabPage _replaceTab = new("替换");
    private readonly TabPage _restoreTab = new("恢复");
    private readonly TabPage _settingsTab = new("设置");
    private readonly TextBox _txtReplaceSource = new();
    private readonly TextBox _txtReplaceOutput = new();
    private readonly TextBox _txtRuleFile = new();
    private readonly TextBox _txtRestoreSource = new();
    private readonly TextBox _txtRestoreOutput = new();
    private readonly ComboBox _cmbRestoreDiffInput = new();
    private readonly DataGridView _gridReplace = new();
    private readonly DataGridView _gridRestore = new();
    private readonly DataGridView _gridRules = new();
    private readonly RichTextBox _logBox = new();
    private readonly ContextMenuStrip _logContextMenu = new();
    private readonly ContextMenuStrip _replaceGridContextMenu = new();
    private readonly ContextMenuStrip _restoreGridContextMenu = new();
    private readonly ContextMenuStrip _ruleGridContextMenu = new();
    private readonly Button _btnAutoExtract = new();
    private readonly Button _btnStartReplace = new();
    private readonly Button _btnStopReplace = new();
    private readonly Button _btnStartRestore = new();
    private readonly Button _btnStopRestore = new();
    private readonly Button _btnBrowseReplaceSource = new();
    private readonly Button _btnBrowseReplaceOutput = new();
    private readonly Button _btnSelectAllReplace = new();
    private readonly Button _btnClearReplace = new();
    private readonly Button _btnBrowseRestoreSource = new();
    private readonly Button _btnBrowseRestoreOutput = new();
    private readonly Button _btnSelectAllRestore = new();
    private readonly Button _btnClearRestore = new();
    private readonly Button _btnUndoAutoExtract = new();
    private readonly Button _btnSaveRules = new();
    private readonly Button _btnOpenRules = new();
    private readonly ProgressBar _replaceTotalProgress = new();
    private readonly ProgressBar _replaceFileProgress = new();
    private readonly ProgressBar _restoreTotalProgress = new();
    private readonly ProgressBar _restoreFileProgress = new();
    private readonly Label _lblReplaceRuntime = new();
    private readonly Label _lblRestoreRuntime = new();
    private readonly CheckBox _chkJsonDiffEncryption = new();
    private readonly CheckBox _chkEnableImageReplacement = new();
    private readonly CheckBox _chkUseFixedImageSeed = new();
    private readonly CheckBox _chkExtractKeywords = new();
    private readonly CheckBox _chkExtractWords = new();
    private readonly CheckBox _chkExtractSentences = new();
    private readonly CheckBox _chkKeywordFrequency = new();
    private readonly CheckBox _chkKeywordTfIdf = new();
    private readonly CheckBox _chkKeywordTextRank = new();
    private readonly CheckBox _chkChineseWords = new();
    private readonly CheckBox _chkEnglishWords = new();
    private readonly CheckBox _chkChineseSentences = new();
    private readonly CheckBox _chkEnglishSentences = new();
    private readonly CheckBox _chkExcludeEmails = new();
    private readonly NumericUpDown _numKeywordCount = new();
    private readonly NumericUpDown _numWordCount = new();
    private readonly NumericUpDown _numSentenceCount = new();
    private readonly NumericUpDown _numFixedImageSeed = new();
    private readonly NumericUpDown _numMinChineseLength = new();
    private readonly NumericUpDown _numMinEnglishLength = new();
    private readonly TextBox _txtSentenceDelimiters = new();
    private SplitContainer _settingsRuleListSplitContainer;
    private RuleFile _ruleFile = new();
    private AppConfig _config;
    private ConfigurationLoadResult _configurationLoadResult;
    private CancellationTokenSource? _replaceScanCancellation;
    private CancellationTokenSource? _restoreScanCancellation;
    private CancellationTokenSource? _autoExtractCancellation;
    private CancellationTokenSource? _replaceExecutionCancellation;
    private CancellationTokenSource? _restoreExecutionCancellation;
    private List<string> _lastAutoExtractRuleIds = [];
    private bool _isAutoExtractRunning;
    private bool _isReplaceRunning;
    private bool _isRestoreRunning;
    private bool _skipConfigSaveOnClose;
    private bool _settingsRuleListInitialWidthApplied;
    private int _lastReplaceRuntimeFlushTick;
    private int _lastRestoreRuntimeFlushTick;

    private const int RuntimeUiRefreshIntervalMilliseconds = 100;

    public MainForm(
        ConfigurationService configurationService,
        LogService logService,
        FileScanService fileScanService,
        RuleService ruleService,
        AutoExtractService autoExtractService,
        IDocumentProcessingService documentProcessingService,
        IUserDialogService dialogService)
    {
        _configurationService = configurationService;
        _logService = logService;
        _fileScanService = fileScanService;
        _ruleService = ruleService;
        _autoExtractService = autoExtractService;
        _documentProcessingService = documentProcessingService;
        _dialogService = dialogService;
        _configurationLoadResult = _configurationService.Load();
        _config = _configurationLoadResult.Config;

        Text = "WORD 2007 格式调整软件";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1400, 900);
        Width = 1600;
        Height = 980;
        Font = new Font("Microsoft YaHei UI", 9F);

        InitializeLayout();
        BindData();
        ApplyConfigToUi();

        _logService.EntryWritten += LogService_EntryWritten;
        _logService.WriteFailed += LogService_WriteFailed;
        FormClosing += MainForm_FormClosing;
        Shown += MainForm_Shown;
    }

    private void InitializeLayout()
    {
        var rootSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 720
        };

        _tabControl.Dock = DockStyle.Fill;
        _tabControl.TabPages.Add(_replaceTab);
        _tabControl.TabPages.Add(_restoreTab);
        _tabControl.TabPages.Add(_settingsTab);
        rootSplit.Panel1.Controls.Add(_tabControl);

        _logBox.Dock = DockStyle.Fill;
        _logBox.ReadOnly = true;
        _logBox.BackColor = Color.White;
        _logBox.Font = new Font("Consolas", 10F);
        rootSplit.Panel2.Controls.Add(_logBox);

        Controls.Add(rootSplit);

        BuildReplaceTab();
        BuildRestoreTab();
        BuildSettingsTab();
        ConfigureContextMenus();
    }

    private void BuildReplaceTab()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 6,
            AutoSize = true,
            Padding = new Padding(8)
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));

        _btnBrowseReplaceSource.Text = "选择原始文件夹";
        _btnBrowseReplaceSource.Dock = DockStyle.Fill;
        _btnBrowseReplaceOutput.Text = "选择替换文件夹";
        _btnBrowseReplaceOutput.Dock = DockStyle.Fill;
        _btnSelectAllReplace.Text = "全选";
        _btnSelectAllReplace.AutoSize = true;
        _btnClearReplace.Text = "全不选";
        _btnClearReplace.AutoSize = true;
        _btnAutoExtract.Text = "自动提取";
        _btnStartReplace.Text = "开始替换";
        _btnStopReplace.Text = "停止";
        _btnStopReplace.Enabled = false;
        _lblReplaceRuntime.AutoSize = true;
        _lblReplaceRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";

        AddLabeledRow(top, 0, "原始文件夹", _txtReplaceSource, _btnBrowseReplaceSource, "替换文件夹", _txtReplaceOutput, _btnBrowseReplaceOutput);
        _btnBrowseReplaceSource.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = ResolveBrowseDirectory(_txtReplaceSource.Text) };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SetTextAndPersist(_txtReplaceSource, dialog.SelectedPath);
                await RefreshReplaceScanAsync();
            }
        };
        _btnBrowseReplaceOutput.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = ResolveBrowseDirectory(_txtReplaceOutput.Text) };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SetTextAndPersist(_txtReplaceOutput, dialog.SelectedPath);
                await RefreshReplaceScanAsync();
            }
        };

        _txtReplaceSource.Leave += async (_, _) =>
        {
            if (PersistPathWithoutNotification(_txtReplaceSource.Text, nameof(AppConfig.LastReplaceSourceDirectory)))
            {
                await RefreshReplaceScanAsync();
            }
        };
        _txtReplaceOutput.Leave += async (_, _) =>
        {
            if (PersistPathWithoutNotification(_txtReplaceOutput.Text, nameof(AppConfig.LastReplaceOutputDirectory)))
            {
                await RefreshReplaceScanAsync();
            }
        };

        _btnSelectAllReplace.Click += (_, _) => SetSelection(_replaceItems, true);
        _btnClearReplace.Click += (_, _) => SetSelection(_replaceItems, false);
        _btnAutoExtract.Click += async (_, _) => await RunAutoExtractAsync();
        _btnStartReplace.Click += StartReplaceExecution_Click;
        _btnStopReplace.Click += StopReplaceOrAutoExtract_Click;

        ConfigureFileGrid(_gridReplace, isRestoreGrid: false);
        var gridPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 0, 8, 0)
        };
        _gridReplace.Dock = DockStyle.Fill;
        gridPanel.Controls.Add(_gridReplace);

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(8)
        };

        var actionsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        actionsRow.Controls.Add(_btnSelectAllReplace);
        actionsRow.Controls.Add(_btnClearReplace);
        actionsRow.Controls.Add(_btnAutoExtract);
        actionsRow.Controls.Add(_btnStartReplace);
        actionsRow.Controls.Add(_btnStopReplace);

        footer.Controls.Add(actionsRow);
        footer.Controls.Add(CreateProgressLine("总进度", _replaceTotalProgress));
        footer.Controls.Add(CreateProgressLine("单文件进度", _replaceFileProgress));
        footer.Controls.Add(_lblReplaceRuntime);

        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(gridPanel, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        _replaceTab.Controls.Add(layout);
    }

    private void BuildRestoreTab()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 6,
            AutoSize = true,
            Padding = new Padding(8)
        };
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));

        _btnBrowseRestoreSource.Text = "选择替换文件夹";
        _btnBrowseRestoreSource.Dock = DockStyle.Fill;
        _btnBrowseRestoreOutput.Text = "选择恢复文件夹";
        _btnBrowseRestoreOutput.Dock = DockStyle.Fill;
        _btnSelectAllRestore.Text = "全选";
        _btnSelectAllRestore.AutoSize = true;
        _btnClearRestore.Text = "全不选";
        _btnClearRestore.AutoSize = true;
        _btnStartRestore.Text = "开始恢复";
        _btnStopRestore.Text = "停止";
        _btnStopRestore.Enabled = false;
        _lblRestoreRuntime.AutoSize = true;
        _lblRestoreRuntime.Text = "当前文件 0/0 | 当前规则 - | 当前文件命中 0 | 累计命中 0";

        AddLabeledRow(top, 0, "替换文件夹", _txtRestoreSource, _btnBrowseRestoreSource, "恢复文件夹", _txtRestoreOutput, _btnBrowseRestoreOutput);
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.Controls.Add(new Label { Text = "差异文件格式", Anchor = AnchorStyles.Left, AutoSize = true }, 0, 1);
        _cmbRestoreDiffInput.DropDownStyle = ComboBoxStyle.DropDownList;
        _cmbRestoreDiffInput.Items.AddRange([".diff", ".bmp"]);
        SetRestoreDiffInputFormat(".diff");
        _cmbRestoreDiffInput.SelectedIndexChanged += async (_, _) => await RefreshRestoreScanAsync();
        top.Controls.Add(_cmbRestoreDiffInput, 1, 1);
        _btnBrowseRestoreSource.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = ResolveBrowseDirectory(_txtRestoreSource.Text) };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SetTextAndPersist(_txtRestoreSource, dialog.SelectedPath);
                await RefreshRestoreScanAsync();
            }
        };
        _btnBrowseRestoreOutput.Click += async (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { SelectedPath = ResolveBrowseDirectory(_txtRestoreOutput.Text) };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SetTextAndPersist(_txtRestoreOutput, dialog.SelectedPath);
                await RefreshRestoreScanAsync();
            }
        };

        _txtRestoreSource.Leave += async (_, _) =>
        {
            if (PersistPathWithoutNotification(_txtRestoreSource.Text, nameof(AppConfig.LastRestoreSourceDirectory)))
            {
                await RefreshRestoreScanAsync();
            }
        };
        _txtRestoreOutput.Leave += async (_, _) =>
        {
            if (PersistPathWithoutNotification(_txtRestoreOutput.Text, nameof(AppConfig.LastRestoreOutputDirectory)))
            {
                await RefreshRestoreScanAsync();
            }
        };

        _btnSelectAllRestore.Click += (_, _) => SetSelection(_restoreItems, true);
        _btnClearRestore.Click += (_, _) => SetSelection(_restoreItems, false);
        _btnStartRestore.Click += StartRestoreExecution_Click;
        _btnStopRestore.Click += StopRestore_Click;

        ConfigureFileGrid(_gridRestore, isRestoreGrid: true);
        var gridPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8, 0, 8, 0)
        };
        _gridRestore.Dock = DockStyle.Fill;
        gridPanel.Controls.Add(_gridRestore);

        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(8)
        };

        var actionsRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        actionsRow.Controls.Add(_btnSelectAllRestore);
        actionsRow.Controls.Add(_btnClearRestore);
        actionsRow.Controls.Add(_btnStartRestore);
        actionsRow.Controls.Add(_btnStopRestore);

        footer.Controls.Add(actionsRow);
        footer.Controls.Add(CreateProgressLine("总进度", _restoreTotalProgress));
        footer.Controls.Add(CreateProgressLine("单文件进度", _restoreFileProgress));
        footer.Controls.Add(_lblRestoreRuntime);

        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(gridPanel, 0, 1);
        layout.Controls.Add(footer, 0, 2);
        _restoreTab.Controls.Add(layout);
    }
}
