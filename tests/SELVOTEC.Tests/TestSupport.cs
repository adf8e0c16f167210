using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SELVOTEC.App.Forms;
using SELVOTEC.App.Presentation;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Services;
using Color = System.Drawing.Color;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVOTEC.Tests;

internal static class UiThread
{
    private static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }, null);
        done.Task.GetAwaiter().GetResult();
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 400 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition(), "等待的条件没有出现。");
    }
}

internal sealed class TestDialogService : IUserDialogService
{
    public DialogResult MessageAnswer { get; set; } = DialogResult.Yes;

    public Func<IList<ExtractionCandidate>, IList<ExtractionCandidate>> ChooseCandidates { get; set; } = candidates => candidates;

    public List<string> Messages { get; } = [];

    public IList<ExtractionCandidate> PreviewedCandidates { get; private set; } = [];

    public DialogResult ShowMessage(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        Messages.Add(caption + ": " + text);
        return buttons == MessageBoxButtons.OK ? DialogResult.OK : MessageAnswer;
    }

    public AutoExtractPreviewResult ShowAutoExtractPreview(IWin32Window? owner, IList<ExtractionCandidate> candidates)
    {
        PreviewedCandidates = candidates;
        return new AutoExtractPreviewResult { DialogResult = DialogResult.OK, SelectedCandidates = ChooseCandidates(candidates) };
    }
}

internal sealed class TestWorkspace : IDisposable
{
    public TestWorkspace()
    {
        Directory.CreateDirectory(Root);
        ConfigurationService = new ConfigurationService(ConfigPath);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "selvotec-test-" + Guid.NewGuid().ToString("N"));

    public string ConfigPath => Path.Combine(Root, "config.json");

    public ConfigurationService ConfigurationService { get; }

    public RuleService RuleService { get; } = new();

    public TestDialogService Dialogs { get; } = new();

    public DocumentProcessingService CreateProcessor() => new(RuleService, ConfigurationService);

    public string PathOf(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public MainForm CreateForm(LogService? logService = null)
    {
        return new MainForm(
            ConfigurationService,
            logService ?? new LogService(PathOf("logs")),
            new FileScanService(RuleService),
            RuleService,
            new AutoExtractService(),
            CreateProcessor(),
            Dialogs);
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, true);
        }
        catch (IOException)
        {
        }
    }
}

internal static class TestDocuments
{
    private const string PictureXml =
        "<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
        + "<wp:inline><wp:extent cx=\"381000\" cy=\"190500\"/><wp:docPr id=\"1\" name=\"Picture 1\"/><a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic>"
        + "<pic:nvPicPr><pic:cNvPr id=\"0\" name=\"image.png\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"{0}\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill>"
        + "<pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"381000\" cy=\"190500\"/></a:xfrm><a:prstGeom prst=\"rect\"/></pic:spPr></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>";

    public static void CreateDocx(string path, string bodyText, string tableText, string headerText, bool withPicture)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        var headerPart = mainPart.AddNewPart<HeaderPart>();
        headerPart.Header = new Header(new Paragraph(new Run(new Text(headerText))));
        var half = bodyText.Length / 2;
        var body = new Body(
            new Paragraph(new Run(new Text(bodyText.Substring(0, half))), new Run(new RunProperties(new Bold()), new Text(bodyText.Substring(half)))),
            new Table(new TableRow(new TableCell(new Paragraph(new Run(new Text(tableText)))))));
        if (withPicture)
        {
            var imagePart = mainPart.AddImagePart(ImagePartType.Png);
            imagePart.FeedData(new MemoryStream(CreatePng()));
            body.Append(new Paragraph(new Run(new Drawing(string.Format(PictureXml, mainPart.GetIdOfPart(imagePart))))));
        }

        body.Append(new SectionProperties(new HeaderReference { Type = HeaderFooterValues.Default, Id = mainPart.GetIdOfPart(headerPart) }));
        mainPart.Document = new Document(body);
    }

    public static string ReadText(string path) => DocumentProcessingService.ReadDocumentText(path);

    public static List<(string Text, bool Bold)> ReadFirstRuns(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().First().Elements<Run>().Select(run => (run.InnerText, run.RunProperties?.Bold is not null)).ToList();
    }

    public static byte[] ReadFirstImage(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        using var stream = document.MainDocumentPart!.ImageParts.First().GetStream();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static byte[] CreatePng()
    {
        using var bitmap = new Bitmap(40, 20);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.SteelBlue);
        }

        using var output = new MemoryStream();
        bitmap.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
