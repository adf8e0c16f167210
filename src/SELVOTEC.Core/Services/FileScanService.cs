using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class FileScanService
{
    private readonly RuleService _ruleService;

    public FileScanService(RuleService ruleService)
    {
        _ruleService = ruleService;
    }

    public IList<string> ValidateReplaceDirectories(string sourceDirectory, string outputDirectory)
    {
        return ValidateDirectories(sourceDirectory, "原始文件夹", outputDirectory, "替换文件夹");
    }

    public IList<string> ValidateRestoreDirectories(string replaceDirectory, string outputDirectory)
    {
        return ValidateDirectories(replaceDirectory, "替换文件夹", outputDirectory, "恢复文件夹");
    }

    public List<FileScanItem> ScanReplaceCandidates(string sourceDirectory, string outputDirectory, RuleFile ruleFile)
    {
        return FindDocuments(sourceDirectory)
            .Select(path =>
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var newName = _ruleService.ApplyRules(name, ruleFile.Rules, RuleTarget.FileName) + Path.GetExtension(path);
                var outputPath = BuildOutputPath(sourceDirectory, outputDirectory, path, newName);
                return new FileScanItem
                {
                    SourcePath = path,
                    OutputPath = outputPath,
                    DiffPath = outputPath.Length == 0 ? string.Empty : outputPath + ".diff"
                };
            })
            .ToList();
    }

    public List<FileScanItem> ScanRestoreCandidates(string replaceDirectory, string outputDirectory, string diffInputFormat)
    {
        var items = new List<FileScanItem>();
        foreach (var path in FindDocuments(replaceDirectory))
        {
            var diffPath = path + diffInputFormat;
            if (!File.Exists(diffPath))
            {
                continue;
            }

            string originalName;
            try
            {
                originalName = DocumentProcessingService.ReadPackage(diffPath).OriginalFileName;
            }
            catch (Exception)
            {
                originalName = Path.GetFileName(path);
            }

            items.Add(new FileScanItem
            {
                SourcePath = path,
                OutputPath = BuildOutputPath(replaceDirectory, outputDirectory, path, originalName),
                DiffPath = diffPath
            });
        }

        return items;
    }

    private static IEnumerable<string> FindDocuments(string directory)
    {
        return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .Where(path =>
            {
                var extension = Path.GetExtension(path);
                return (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) || extension.Equals(".doc", StringComparison.OrdinalIgnoreCase))
                    && !Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal);
            })
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);
    }

    private static string BuildOutputPath(string rootDirectory, string outputDirectory, string path, string fileName)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            return string.Empty;
        }

        var relativeDirectory = Path.GetDirectoryName(Path.GetFullPath(path))!
            .Substring(Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar).Length)
            .TrimStart(Path.DirectorySeparatorChar);
        return Path.Combine(Path.Combine(outputDirectory, relativeDirectory), fileName);
    }

    private static IList<string> ValidateDirectories(string firstDirectory, string firstLabel, string secondDirectory, string secondLabel)
    {
        var messages = new List<string>();
        if (string.IsNullOrWhiteSpace(firstDirectory) || string.IsNullOrWhiteSpace(secondDirectory))
        {
            return messages;
        }

        var first = Path.GetFullPath(firstDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var second = Path.GetFullPath(secondDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add($"{firstLabel}与{secondLabel}不能是同一个文件夹。");
        }
        else if (second.StartsWith(first, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add($"{secondLabel}不能位于{firstLabel}之内。");
        }
        else if (first.StartsWith(second, StringComparison.OrdinalIgnoreCase))
        {
            messages.Add($"{firstLabel}不能位于{secondLabel}之内。");
        }

        return messages;
    }
}
