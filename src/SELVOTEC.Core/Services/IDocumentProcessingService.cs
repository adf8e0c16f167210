using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public interface IDocumentProcessingService
{
    FileProcessResult ProcessFile(
        FileScanItem item,
        RuleFile ruleFile,
        string outputPath,
        OperationType operation,
        IProgress<FileProcessProgress>? progress,
        CancellationToken token,
        bool encryptDiff = false,
        int? fixedImageSeed = null);
}
