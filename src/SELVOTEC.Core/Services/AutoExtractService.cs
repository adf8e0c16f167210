using System.Text.RegularExpressions;
using JiebaNet.Analyser;
using JiebaNet.Segmenter;
using SELVOTEC.Core.Models;

namespace SELVOTEC.Core.Services;

public sealed class AutoExtractService
{
    private static readonly Regex EmailPattern = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
    private static readonly Regex EnglishWordPattern = new(@"[A-Za-z]+(?:['-][A-Za-z]+)*");

    public Task<AutoExtractResult> ExtractAsync(
        IList<string> files,
        AutoExtractSettings settings,
        IList<RuleDefinition> existingRules,
        IProgress<ExtractionProgress>? progress,
        CancellationToken token)
    {
        return Task.Run(() => Extract(files, settings, existingRules, progress, token), token);
    }

    private static AutoExtractResult Extract(
        IList<string> files,
        AutoExtractSettings settings,
        IList<RuleDefinition> existingRules,
        IProgress<ExtractionProgress>? progress,
        CancellationToken token)
    {
        var result = new AutoExtractResult();
        var texts = new List<string>();
        for (var index = 0; index < files.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(new ExtractionProgress
            {
                Current = index,
                Total = files.Count,
                Message = $"正在读取 ({index + 1}/{files.Count}): {Path.GetFileName(files[index])}"
            });
            try
            {
                texts.Add(DocumentProcessingService.ReadDocumentText(files[index]));
            }
            catch (Exception ex)
            {
                result.Warnings.Add($"无法读取文件，已跳过: {files[index]}（{ex.Message}）");
            }
        }

        token.ThrowIfCancellationRequested();
        var text = string.Join("\n", texts);
        if (settings.ExcludeEmails)
        {
            text = EmailPattern.Replace(text, "\n");
        }

        var taken = new HashSet<string>(existingRules.Select(rule => rule.SearchText ?? string.Empty), StringComparer.Ordinal);
        void Add(IEnumerable<string> candidates, int count, string category, string method)
        {
            foreach (var candidate in candidates.Where(candidate => IsLongEnough(candidate, settings) && taken.Add(candidate)).Take(count))
            {
                result.Candidates.Add(new ExtractionCandidate
                {
                    Text = candidate,
                    Category = category,
                    Method = method,
                    Frequency = CountOccurrences(text, candidate)
                });
            }
        }

        var words = new JiebaSegmenter().Cut(text).Select(word => word.Trim()).Where(word => word.Any(char.IsLetter)).ToList();
        var lookAhead = taken.Count + settings.KeywordCount * 2;
        if (settings.ExtractKeywords)
        {
            if (settings.UseKeywordFrequency)
            {
                Add(ByFrequency(words), settings.KeywordCount, "关键词", "词频");
            }

            if (settings.UseKeywordTfIdf)
            {
                Add(new TfidfExtractor().ExtractTags(text, lookAhead), settings.KeywordCount, "关键词", "TF-IDF");
            }

            if (settings.UseKeywordTextRank)
            {
                Add(new TextRankExtractor().ExtractTags(text, lookAhead), settings.KeywordCount, "关键词", "TextRank");
            }
        }

        if (settings.ExtractWords)
        {
            if (settings.ExtractChineseWords)
            {
                Add(ByFrequency(words.Where(word => word.All(IsChineseCharacter))), settings.WordCount, "词语", "中文分词");
            }

            if (settings.ExtractEnglishWords)
            {
                Add(ByFrequency(EnglishWordPattern.Matches(text).Cast<Match>().Select(match => match.Value)), settings.WordCount, "词语", "英文单词");
            }
        }

        if (settings.ExtractSentences)
        {
            var sentences = text.Split((settings.SentenceDelimiters + "\r\n").ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Select(sentence => sentence.Trim())
                .ToList();
            if (settings.ExtractChineseSentences)
            {
                Add(ByFrequency(sentences.Where(sentence => sentence.Any(IsChineseCharacter))), settings.SentenceCount, "句子", "中文句子");
            }

            if (settings.ExtractEnglishSentences)
            {
                Add(ByFrequency(sentences.Where(sentence => !sentence.Any(IsChineseCharacter) && sentence.Any(char.IsLetter))), settings.SentenceCount, "句子", "英文句子");
            }
        }

        progress?.Report(new ExtractionProgress { Current = files.Count, Total = files.Count, Message = "自动提取完成。" });
        return result;
    }

    private static bool IsChineseCharacter(char value)
    {
        return value >= '\u4e00' && value <= '\u9fff';
    }

    private static bool IsLongEnough(string candidate, AutoExtractSettings settings)
    {
        return candidate.Any(IsChineseCharacter)
            ? candidate.Length >= settings.MinChineseLength
            : candidate.Length >= settings.MinEnglishLength;
    }

    private static IEnumerable<string> ByFrequency(IEnumerable<string> values)
    {
        return values.GroupBy(value => value, StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key);
    }

    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        for (var index = text.IndexOf(value, StringComparison.Ordinal); index >= 0; index = text.IndexOf(value, index + value.Length, StringComparison.Ordinal))
        {
            count++;
        }

        return count;
    }
}
