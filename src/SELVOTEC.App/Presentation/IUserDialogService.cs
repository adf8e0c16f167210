using SELVOTEC.Core.Models;

namespace SELVOTEC.App.Presentation;

public interface IUserDialogService
{
    DialogResult ShowMessage(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon);

    AutoExtractPreviewResult ShowAutoExtractPreview(IWin32Window? owner, IList<ExtractionCandidate> candidates);
}

public sealed class AutoExtractPreviewResult
{
    public DialogResult DialogResult { get; set; }

    public IList<ExtractionCandidate> SelectedCandidates { get; set; } = [];
}
