namespace SELVOTEC.App.Presentation;

public static class ModernFolderPicker
{
    public static bool TrySelectFolder(IWin32Window? owner, string? initialPath, out string selectedPath)
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = initialPath ?? string.Empty, ShowNewFolderButton = true };
        var accepted = dialog.ShowDialog(owner) == DialogResult.OK;
        selectedPath = accepted ? dialog.SelectedPath : string.Empty;
        return accepted;
    }
}
