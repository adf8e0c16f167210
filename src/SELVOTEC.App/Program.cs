using SELVOTEC.App.Forms;
using SELVOTEC.App.Presentation;
using SELVOTEC.Core.Services;

namespace SELVOTEC.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        var configurationService = new ConfigurationService(Path.Combine(baseDirectory, "config.json"));
        var ruleService = new RuleService();
        Application.Run(new MainForm(
            configurationService,
            new LogService(Path.Combine(baseDirectory, "logs")),
            new FileScanService(ruleService),
            ruleService,
            new AutoExtractService(),
            new DocumentProcessingService(ruleService, configurationService),
            new UserDialogService()));
    }
}
