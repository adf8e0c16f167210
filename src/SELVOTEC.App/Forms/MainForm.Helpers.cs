/*
 * Static helpers for the main form: a property-by-property copy of a rule definition, a list of a
 * context menu's item texts, and a small throttle that keeps its own tick for a shared
 * progress-update check.
 */
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;

namespace SELVOTEC.App.Forms;

public sealed partial class MainForm : Form
{
    private static RuleDefinition CloneRule(RuleDefinition source)
    {
        // A null source yields a new default rule instead of null.
        if (source is null)
        {
            return new RuleDefinition();
        }

        // Assigns each listed property to a new instance, so reassigning properties on the copy
        // leaves the source unchanged.
        return new RuleDefinition
        {
            Id = source.Id,
            Name = source.Name,
            IsEnabled = source.IsEnabled,
            MatchMode = source.MatchMode,
            IsCaseSensitive = source.IsCaseSensitive,
            IsWholeWord = source.IsWholeWord,
            SearchText = source.SearchText,
            ReplacementText = source.ReplacementText,
            Note = source.Note
        };
    }

    private static List<string> GetContextMenuTexts(ContextMenuStrip contextMenu)
    {
        // A null menu gives an empty list.
        if (contextMenu is null)
        {
            return new List<string>();
        }

        // Texts come back in the menu's item order.
        return contextMenu.Items
            .Cast<ToolStripItem>()
            .Select(item => item.Text)
            .ToList();
    }

    private sealed class RuntimeProgressThrottle
    {
        /// <summary>
        /// Passed by ref so the shared check can read and update this instance's own last tick.
        /// </summary>
        private int _lastProgressTick;

        public bool ShouldApply(bool forceRefresh)
        {
            return ShouldApplyProgressUpdate(ref _lastProgressTick, forceRefresh);
        }
    }
}
