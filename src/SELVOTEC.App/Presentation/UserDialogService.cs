using SELVOTEC.Core.Models;

namespace SELVOTEC.App.Presentation;

public sealed class UserDialogService : IUserDialogService
{
    public DialogResult ShowMessage(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        return MessageBox.Show(owner, text, caption, buttons, icon);
    }

    public AutoExtractPreviewResult ShowAutoExtractPreview(IWin32Window? owner, IList<ExtractionCandidate> candidates)
    {
        using var dialog = new Form
        {
            Text = "自动提取预览",
            StartPosition = FormStartPosition.CenterParent,
            Width = 900,
            Height = 600,
            MinimizeBox = false,
            ShowInTaskbar = false
        };
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true };
        list.Columns.Add("文本", 420);
        list.Columns.Add("类别", 100);
        list.Columns.Add("方法", 120);
        list.Columns.Add("频次", 80);
        foreach (var candidate in candidates)
        {
            var row = new ListViewItem([candidate.Text, candidate.Category, candidate.Method, candidate.Frequency.ToString()])
            {
                Checked = true,
                Tag = candidate
            };
            list.Items.Add(row);
        }

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
        var confirm = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };
        var selectNone = new Button { Text = "全不选", AutoSize = true };
        var selectAll = new Button { Text = "全选", AutoSize = true };
        selectAll.Click += (_, _) => SetChecked(list, true);
        selectNone.Click += (_, _) => SetChecked(list, false);
        buttons.Controls.AddRange([cancel, confirm, selectNone, selectAll]);
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = confirm;
        dialog.CancelButton = cancel;

        var result = dialog.ShowDialog(owner);
        return new AutoExtractPreviewResult
        {
            DialogResult = result,
            SelectedCandidates = list.CheckedItems.Cast<ListViewItem>().Select(item => (ExtractionCandidate)item.Tag).ToList()
        };
    }

    private static void SetChecked(ListView list, bool isChecked)
    {
        foreach (ListViewItem item in list.Items)
        {
            item.Checked = isChecked;
        }
    }
}
