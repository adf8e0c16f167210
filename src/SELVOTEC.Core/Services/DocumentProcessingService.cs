using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Newtonsoft.Json;
using SELVOTEC.Core.Models;
using SELVOTEC.Core.Utilities;
using Color = System.Drawing.Color;

namespace SELVOTEC.Core.Services;

public sealed class DocumentProcessingService : IDocumentProcessingService
{
    private const string PackageFormat = "SELVOTEC.DIFF";
    private const string PackagePassphrase = "SELVOTEC.DiffPackage.v1";
    private static readonly byte[] EncryptedHeader = Encoding.ASCII.GetBytes("SELVOTEC-AES1");
    private static readonly object SofficeLock = new();
    private static readonly Dictionary<string, ImageFormat> ReplaceableImageFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ["image/png"] = ImageFormat.Png,
        ["image/jpeg"] = ImageFormat.Jpeg,
        ["image/gif"] = ImageFormat.Gif,
        ["image/bmp"] = ImageFormat.Bmp,
        ["image/tiff"] = ImageFormat.Tiff
    };
    private readonly RuleService _ruleService;
    private readonly ConfigurationService _configurationService;

    public DocumentProcessingService(RuleService ruleService, ConfigurationService configurationService)
    {
        _ruleService = ruleService;
        _configurationService = configurationService;
    }

    public FileProcessResult ProcessFile(
        FileScanItem item,
        RuleFile ruleFile,
        string outputPath,
        OperationType operation,
        IProgress<FileProcessProgress>? progress,
        CancellationToken token,
        bool encryptDiff = false,
        int? fixedImageSeed = null)
    {
        if (token.IsCancellationRequested)
        {
            item.Status = ProcessingStatus.Stopped;
            return new FileProcessResult { Message = "任务已停止，文件未处理。" };
        }

        item.Status = ProcessingStatus.Processing;
        var workDirectory = Path.Combine(Path.GetTempPath(), "selvotec-" + Guid.NewGuid().ToString("N"));
        var written = new List<string>();
        try
        {
            var result = operation == OperationType.Replace
                ? Replace(item, ruleFile, outputPath, workDirectory, written, progress, encryptDiff, fixedImageSeed)
                : Restore(item, outputPath, workDirectory, written, progress);
            result.Success = true;
            item.TextOperationCount = result.TextOperationCount;
            item.ImageOperationCount = result.ImageOperationCount;
            item.Status = ProcessingStatus.Success;
            Report(progress, item.SourcePath, 100, string.Empty, result.TextOperationCount, result.ImageOperationCount);
            return result;
        }
        catch (Exception ex)
        {
            item.Status = ProcessingStatus.Failed;
            written.ForEach(File.Delete);
            return new FileProcessResult { Message = ex.Message, Exception = ex };
        }
        finally
        {
            if (Directory.Exists(workDirectory))
            {
                Directory.Delete(workDirectory, true);
            }
        }
    }

    private FileProcessResult Replace(FileScanItem item, RuleFile ruleFile, string outputPath, string workDirectory, List<string> written, IProgress<FileProcessProgress>? progress, bool encryptDiff, int? fixedImageSeed)
    {
        var package = new DiffPackage
        {
            OriginalFileName = Path.GetFileName(item.SourcePath),
            OutputFileName = Path.GetFileName(outputPath)
        };
        var replaceImages = _configurationService.Load().Config.Settings.EnableImageReplacement;
        var random = fixedImageSeed.HasValue ? new Random(fixedImageSeed.Value) : new Random();
        var rules = ruleFile.Rules.Where(rule => RuleService.AppliesTo(rule, RuleTarget.Content)).ToList();
        var hitCounts = new int[rules.Count];
        EditDocument(item.SourcePath, outputPath, workDirectory, written, document =>
        {
            var paragraphs = GetParagraphs(document);
            for (var paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
            {
                var (partUri, index, paragraph) = paragraphs[paragraphIndex];
                var currentRule = string.Empty;
                for (var ruleIndex = 0; ruleIndex < rules.Count; ruleIndex++)
                {
                    var texts = GetTexts(paragraph);
                    var text = JoinText(texts);
                    var matches = _ruleService.FindMatches(rules[ruleIndex], text, hitCounts[ruleIndex] + 1);
                    var shift = 0;
                    foreach (var (matchIndex, length, replacement) in matches)
                    {
                        package.TextChanges.Add(new TextChange
                        {
                            Part = partUri,
                            Paragraph = index,
                            Offset = matchIndex + shift,
                            Original = text.Substring(matchIndex, length),
                            Replacement = replacement,
                            RuleId = rules[ruleIndex].Id,
                            Texts = EditText(texts, matchIndex + shift, length, replacement)
                        });
                        shift += replacement.Length - length;
                        currentRule = rules[ruleIndex].Name;
                    }

                    hitCounts[ruleIndex] += matches.Count;
                }

                Report(progress, item.SourcePath, (paragraphIndex + 1) * 90 / paragraphs.Count, currentRule, package.TextChanges.Count, 0);
            }

            if (replaceImages)
            {
                foreach (var imagePart in GetImageParts(document))
                {
                    var original = ReadAllBytes(imagePart);
                    if (ReplaceableImageFormats.TryGetValue(imagePart.ContentType, out var format))
                    {
                        imagePart.FeedData(new MemoryStream(CreateReplacementImage(original, format, random)));
                        package.ImageChanges.Add(new ImageChange { Part = imagePart.Uri.ToString(), Data = original });
                    }
                    else
                    {
                        progress?.Report(new FileProcessProgress
                        {
                            FilePath = item.SourcePath,
                            Percent = 90,
                            TextOperationCount = package.TextChanges.Count,
                            ImageOperationCount = package.ImageChanges.Count,
                            Message = $"图片 {imagePart.Uri} 的格式（{imagePart.ContentType}）不支持替换，已保留原图。",
                            IsWarning = true
                        });
                    }
                }
            }
        });

        package.OutputSha256 = HashUtility.ComputeFileSha256Base64(outputPath);
        var packageBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(package));
        if (encryptDiff)
        {
            packageBytes = Encrypt(packageBytes);
        }

        var bmpPath = outputPath + ".bmp";
        File.WriteAllBytes(item.DiffPath, packageBytes);
        written.Add(item.DiffPath);
        File.WriteAllBytes(bmpPath, WrapInBitmap(packageBytes));
        written.Add(bmpPath);
        return new FileProcessResult
        {
            Message = "替换完成。",
            TextOperationCount = package.TextChanges.Count,
            ImageOperationCount = package.ImageChanges.Count,
            BmpPath = bmpPath
        };
    }

    private static FileProcessResult Restore(FileScanItem item, string outputPath, string workDirectory, List<string> written, IProgress<FileProcessProgress>? progress)
    {
        var package = ReadPackage(item.DiffPath);
        if (HashUtility.ComputeFileSha256Base64(item.SourcePath) != package.OutputSha256)
        {
            throw new InvalidDataException("替换后的文件已被修改（SHA-256 与差异文件不一致），无法恢复。");
        }

        EditDocument(item.SourcePath, outputPath, workDirectory, written, document =>
        {
            var paragraphs = GetParagraphs(document).ToDictionary(entry => (entry.PartUri, entry.Index), entry => entry.Paragraph);
            for (var changeIndex = package.TextChanges.Count - 1; changeIndex >= 0; changeIndex--)
            {
                var change = package.TextChanges[changeIndex];
                var texts = paragraphs.TryGetValue((change.Part, change.Paragraph), out var paragraph) ? GetTexts(paragraph) : [];
                var text = JoinText(texts);
                if (change.Texts.All(value => value.Index < texts.Count && texts[value.Index].Text == value.After))
                {
                    change.Texts.ForEach(value => texts[value.Index].Text = value.Before);
                }
                else if (change.Offset + change.Replacement.Length <= text.Length
                    && string.CompareOrdinal(text, change.Offset, change.Replacement, 0, change.Replacement.Length) == 0)
                {
                    EditText(texts, change.Offset, change.Replacement.Length, change.Original);
                }
                else
                {
                    throw new InvalidDataException($"恢复校验失败: {change.Part} 第 {change.Paragraph + 1} 段的内容与差异文件不一致（规则 {change.RuleId}）。");
                }

                Report(progress, item.SourcePath, (package.TextChanges.Count - changeIndex) * 90 / package.TextChanges.Count, change.RuleId, package.TextChanges.Count - changeIndex, 0);
            }

            var imageParts = GetImageParts(document).ToList();
            foreach (var change in package.ImageChanges)
            {
                var imagePart = imageParts.FirstOrDefault(part => part.Uri.ToString() == change.Part)
                    ?? throw new InvalidDataException($"恢复失败: 文档中找不到图片 {change.Part}。");
                imagePart.FeedData(new MemoryStream(change.Data));
            }
        });

        return new FileProcessResult
        {
            Message = "恢复完成。",
            TextOperationCount = package.TextChanges.Count,
            ImageOperationCount = package.ImageChanges.Count
        };
    }

    internal static DiffPackage ReadPackage(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
        {
            bytes = UnwrapBitmap(bytes);
        }

        if (bytes.Length > EncryptedHeader.Length && bytes.Take(EncryptedHeader.Length).SequenceEqual(EncryptedHeader))
        {
            bytes = Decrypt(bytes);
        }

        var package = JsonConvert.DeserializeObject<DiffPackage>(Encoding.UTF8.GetString(bytes));
        return package?.Format == PackageFormat
            ? package
            : throw new InvalidDataException($"{Path.GetFileName(path)} 不是有效的差异文件。");
    }

    internal static string ReadDocumentText(string path)
    {
        var workDirectory = Path.Combine(Path.GetTempPath(), "selvotec-" + Guid.NewGuid().ToString("N"));
        try
        {
            var docxPath = IsDoc(path) ? ConvertWithSoffice(path, "docx", workDirectory) : path;
            using var document = WordprocessingDocument.Open(docxPath, false);
            return string.Join("\n", GetParagraphs(document).Select(entry => JoinText(GetTexts(entry.Paragraph))));
        }
        finally
        {
            if (Directory.Exists(workDirectory))
            {
                Directory.Delete(workDirectory, true);
            }
        }
    }

    private static void EditDocument(string sourcePath, string outputPath, string workDirectory, List<string> written, Action<WordprocessingDocument> edit)
    {
        var isDoc = IsDoc(sourcePath);
        var workingPath = isDoc ? ConvertWithSoffice(sourcePath, "docx", Path.Combine(workDirectory, "in")) : outputPath;
        if (!isDoc)
        {
            File.Copy(sourcePath, outputPath, true);
            File.SetAttributes(outputPath, File.GetAttributes(outputPath) & ~FileAttributes.ReadOnly);
            written.Add(outputPath);
        }

        using (var document = WordprocessingDocument.Open(workingPath, true))
        {
            edit(document);
        }

        if (isDoc)
        {
            File.Copy(ConvertWithSoffice(workingPath, "doc", Path.Combine(workDirectory, "out")), outputPath, true);
            written.Add(outputPath);
        }
    }

    private static bool IsDoc(string path)
    {
        return string.Equals(Path.GetExtension(path), ".doc", StringComparison.OrdinalIgnoreCase);
    }

    private static string ConvertWithSoffice(string sourcePath, string targetExtension, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        var targetPath = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(sourcePath) + "." + targetExtension);
        var profileDirectory = Path.Combine(Path.GetTempPath(), "selvotec-lo-" + Guid.NewGuid().ToString("N"));
        var error = string.Empty;
        lock (SofficeLock)
        {
            try
            {
                var startInfo = new ProcessStartInfo(
                    "soffice",
                    $"\"-env:UserInstallation={new Uri(profileDirectory).AbsoluteUri}\" --headless --convert-to {targetExtension} --outdir \"{outputDirectory}\" \"{sourcePath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var process = Process.Start(startInfo)!;
                var errorReader = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errorReader.Result;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException("未找到 LibreOffice（soffice），无法处理 .doc 文件。请安装 LibreOffice 并确认 soffice 可以运行。", ex);
            }
            finally
            {
                if (Directory.Exists(profileDirectory))
                {
                    Directory.Delete(profileDirectory, true);
                }
            }
        }

        return File.Exists(targetPath)
            ? targetPath
            : throw new InvalidOperationException($"LibreOffice（soffice）无法将 {Path.GetFileName(sourcePath)} 转换为 .{targetExtension}。{error.Trim()}");
    }

    private static List<(string PartUri, int Index, Paragraph Paragraph)> GetParagraphs(WordprocessingDocument document)
    {
        var mainPart = document.MainDocumentPart ?? throw new InvalidDataException("文档缺少正文部件。");
        var parts = new List<OpenXmlPart> { mainPart };
        parts.AddRange(mainPart.HeaderParts);
        parts.AddRange(mainPart.FooterParts);
        parts.AddRange(new OpenXmlPart?[] { mainPart.FootnotesPart, mainPart.EndnotesPart }.OfType<OpenXmlPart>());
        return parts
            .Where(part => part.RootElement is not null)
            .SelectMany(part => part.RootElement!.Descendants<Paragraph>().Select((paragraph, index) => (part.Uri.ToString(), index, paragraph)))
            .ToList();
    }

    private static List<Text> GetTexts(Paragraph paragraph)
    {
        return paragraph.Descendants<Text>().Where(text => text.Ancestors<Paragraph>().First() == paragraph).ToList();
    }

    private static string JoinText(IEnumerable<Text> texts)
    {
        return string.Concat(texts.Select(element => element.Text));
    }

    private static List<TextValue> EditText(List<Text> texts, int offset, int length, string replacement)
    {
        var edited = new List<TextValue>();
        var start = 0;
        var remaining = length;
        var inserted = false;
        for (var index = 0; index < texts.Count; index++)
        {
            var text = texts[index];
            var value = text.Text;
            var end = start + value.Length;
            if (!inserted && (offset < end || index == texts.Count - 1))
            {
                var local = offset - start;
                var removed = Math.Min(remaining, value.Length - local);
                text.Text = value.Substring(0, local) + replacement + value.Substring(local + removed);
                text.Space = SpaceProcessingModeValues.Preserve;
                remaining -= removed;
                inserted = true;
                edited.Add(new TextValue { Index = index, Before = value, After = text.Text });
            }
            else if (inserted && remaining > 0)
            {
                var removed = Math.Min(remaining, value.Length);
                text.Text = value.Substring(removed);
                text.Space = SpaceProcessingModeValues.Preserve;
                remaining -= removed;
                edited.Add(new TextValue { Index = index, Before = value, After = text.Text });
            }

            start = end;
        }

        return edited;
    }

    private static IEnumerable<ImagePart> GetImageParts(WordprocessingDocument document)
    {
        var mainPart = document.MainDocumentPart!;
        return mainPart.ImageParts
            .Concat(mainPart.HeaderParts.SelectMany(part => part.ImageParts))
            .Concat(mainPart.FooterParts.SelectMany(part => part.ImageParts))
            .GroupBy(part => part.Uri.ToString())
            .Select(group => group.First());
    }

    private static byte[] ReadAllBytes(ImagePart imagePart)
    {
        using var stream = imagePart.GetStream(FileMode.Open, FileAccess.Read);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static byte[] CreateReplacementImage(byte[] original, ImageFormat format, Random random)
    {
        using var image = Image.FromStream(new MemoryStream(original));
        using var bitmap = new Bitmap(image.Width, image.Height);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            for (var block = 0; block < 8; block++)
            {
                using var brush = new SolidBrush(Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
                graphics.FillRectangle(brush, random.Next(image.Width), random.Next(image.Height), random.Next(1, image.Width + 1), random.Next(1, image.Height + 1));
            }
        }

        using var output = new MemoryStream();
        bitmap.Save(output, format);
        return output.ToArray();
    }

    private static void Report(IProgress<FileProcessProgress>? progress, string filePath, int percent, string currentRule, int textCount, int imageCount)
    {
        progress?.Report(new FileProcessProgress
        {
            FilePath = filePath,
            Percent = percent,
            CurrentRule = currentRule,
            TextOperationCount = textCount,
            ImageOperationCount = imageCount
        });
    }

    private static byte[] Encrypt(byte[] plain)
    {
        var salt = new byte[16];
        using (var generator = RandomNumberGenerator.Create())
        {
            generator.GetBytes(salt);
        }

        using var aes = Aes.Create();
        using var keyDerivation = new Rfc2898DeriveBytes(PackagePassphrase, salt, 10000);
        aes.Key = keyDerivation.GetBytes(32);
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        return EncryptedHeader.Concat(salt).Concat(aes.IV).Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
    }

    private static byte[] Decrypt(byte[] encrypted)
    {
        var salt = encrypted.Skip(EncryptedHeader.Length).Take(16).ToArray();
        var iv = encrypted.Skip(EncryptedHeader.Length + 16).Take(16).ToArray();
        var cipherStart = EncryptedHeader.Length + 32;
        using var aes = Aes.Create();
        using var keyDerivation = new Rfc2898DeriveBytes(PackagePassphrase, salt, 10000);
        aes.Key = keyDerivation.GetBytes(32);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encrypted, cipherStart, encrypted.Length - cipherStart);
    }

    private static byte[] WrapInBitmap(byte[] payload)
    {
        var data = BitConverter.GetBytes(payload.Length).Concat(payload).ToArray();
        var pixels = (data.Length + 2) / 3;
        var width = (int)Math.Ceiling(Math.Sqrt(pixels));
        var height = (pixels + width - 1) / width;
        var rowBytes = width * 3;
        var stride = (rowBytes + 3) & ~3;
        var bitmap = new byte[54 + stride * height];
        bitmap[0] = (byte)'B';
        bitmap[1] = (byte)'M';
        void WriteInt32(int offset, int value) => Buffer.BlockCopy(BitConverter.GetBytes(value), 0, bitmap, offset, 4);
        WriteInt32(2, bitmap.Length);
        WriteInt32(10, 54);
        WriteInt32(14, 40);
        WriteInt32(18, width);
        WriteInt32(22, height);
        WriteInt32(26, 1 | (24 << 16));
        WriteInt32(34, stride * height);
        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(data, row * rowBytes, bitmap, 54 + row * stride, Math.Min(rowBytes, data.Length - row * rowBytes));
        }

        return bitmap;
    }

    private static byte[] UnwrapBitmap(byte[] bitmap)
    {
        var pixelOffset = BitConverter.ToInt32(bitmap, 10);
        var rowBytes = BitConverter.ToInt32(bitmap, 18) * 3;
        var height = BitConverter.ToInt32(bitmap, 22);
        var stride = (rowBytes + 3) & ~3;
        var data = new byte[rowBytes * height];
        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(bitmap, pixelOffset + row * stride, data, row * rowBytes, rowBytes);
        }

        var payload = new byte[BitConverter.ToInt32(data, 0)];
        Buffer.BlockCopy(data, 4, payload, 0, payload.Length);
        return payload;
    }

    internal sealed class DiffPackage
    {
        public string Format { get; set; } = PackageFormat;

        public string OriginalFileName { get; set; } = string.Empty;

        public string OutputFileName { get; set; } = string.Empty;

        public string OutputSha256 { get; set; } = string.Empty;

        public List<TextChange> TextChanges { get; set; } = [];

        public List<ImageChange> ImageChanges { get; set; } = [];
    }

    internal sealed class TextChange
    {
        public string Part { get; set; } = string.Empty;

        public int Paragraph { get; set; }

        public int Offset { get; set; }

        public string Original { get; set; } = string.Empty;

        public string Replacement { get; set; } = string.Empty;

        public string RuleId { get; set; } = string.Empty;

        public List<TextValue> Texts { get; set; } = [];
    }

    internal sealed class TextValue
    {
        public int Index { get; set; }

        public string Before { get; set; } = string.Empty;

        public string After { get; set; } = string.Empty;
    }

    internal sealed class ImageChange
    {
        public string Part { get; set; } = string.Empty;

        public byte[] Data { get; set; } = [];
    }
}
