/*
 * Replaces LaTeX written as plain text in a Word document with Office Math taken from a
 * LaTeX-to-OMML dictionary. It handles display blocks fenced by $$ or \[ \], single-line blocks,
 * and inline $$...$$ or $...$ spans. The public entry copies the input to a ".tmp" file, edits
 * that copy on a worker thread, then moves or copies it to the output path. The edit reads the
 * page text width into a field and scans paragraphs into WordFormula records. It resolves each
 * record through up to four dictionary lookups and rewrites the paragraphs, walking the records
 * from last to first. Formulas with no dictionary entry stay as text, and an optional callback
 * receives progress messages with a 0–100 value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Math = DocumentFormat.OpenXml.Math;

namespace AcademicPaperAssistant.Services
{
    public class WordFormulaReplacementService
    {
        /// <summary>
        /// Default dictionary from the constructor, keyed by LaTeX with OMML XML values; it may be
        /// null, and then a call that passes no dictionary returns without writing anything.
        /// </summary>
        private readonly Dictionary<string, string> _ommlCache;
        private Action<string, double>? _progressCallback;
        /// <summary>
        /// Text width in twips between the page margins, used for the tab stops of numbered
        /// formulas and re-read from each document before any paragraph is rebuilt. The start value
        /// equals the fallback 11906 − 1440 − 1440 = 9026. Two documents processed at once through
        /// one instance share this field.
        /// </summary>
        private int _pageTextWidthTwips = 9026;

        public WordFormulaReplacementService(Dictionary<string, string>? ommlCache = null)
        {
            _ommlCache = ommlCache;
        }

        public void SetProgressCallback(Action<string, double>? callback)
        {
            _progressCallback = callback;
        }

        /// <summary>
        /// A dictionary passed here wins over the constructor's. A missing input throws
        /// FileNotFoundException before anything else happens. A null or empty dictionary returns
        /// without creating any output, and a null outputPath means the input is edited in place.
        /// </summary>
        public async Task ReplaceFormulasInWordAsync(string inputPath, string? outputPath = null, Dictionary<string, string>? ommlCache = null)
        {
            var cache = ommlCache ?? _ommlCache;
            if (!File.Exists(inputPath))
            {
                throw new FileNotFoundException($"Word 文档不存在：{inputPath}");
            }

            if (cache == null || cache.Count == 0)
            {
                return;
            }

            if (outputPath == null) outputPath = inputPath;
            
            string tempPath = outputPath + ".tmp";
            // Any existing file at outputPath + ".tmp" is overwritten; all edits go to this copy,
            // so the input is untouched until processing succeeds.
            File.Copy(inputPath, tempPath, overwrite: true);

            try
            {
                // Document work runs on a thread-pool thread, so progress callbacks are invoked on
                // that thread rather than the caller's.
                await Task.Run(() => ReplaceFormulasInWordInternal(tempPath, cache));

                // In-place mode compares the path strings exactly: the input is deleted and the
                // edited copy renamed into its place. Otherwise the output is overwritten from the
                // copy and the copy removed.
                if (outputPath == inputPath)
                {
                    File.Delete(inputPath);
                    File.Move(tempPath, outputPath);
                }
                else
                {
                    File.Copy(tempPath, outputPath, overwrite: true);
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // On any failure, including a failed delete, move or copy above, the temp file is
                // removed if present and the original exception is rethrown; an error from that
                // cleanup delete is ignored.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Blocks the caller until the asynchronous version finishes; because Task.Wait is used,
        /// its exceptions arrive wrapped in an AggregateException.
        /// </summary>
        public void ReplaceFormulasInWord(string inputPath, string? outputPath = null, Dictionary<string, string>? ommlCache = null)
        {
            ReplaceFormulasInWordAsync(inputPath, outputPath, ommlCache).Wait();
        }

        /// <summary>
        /// Opens the temp copy for editing and does all document work. An early return (no body, or
        /// no formulas found) skips Save, and the caller still moves the unchanged copy to the
        /// output path.
        /// </summary>
        private void ReplaceFormulasInWordInternal(string filePath, Dictionary<string, string> cache)
        {
            ReportProgress("正在打开 Word 文档...", 10);

            using (WordprocessingDocument document = WordprocessingDocument.Open(filePath, true))
            {
                MainDocumentPart? mainPart = document.MainDocumentPart;
                if (mainPart?.Document?.Body == null)
                {
                    return;
                }

                Body body = mainPart.Document.Body;
                // Read before any paragraph is rebuilt, because BuildBlockFormulaWithTag takes its
                // tab positions from this field.
                _pageTextWidthTwips = GetPageTextWidthTwips(body);
                // Built once per document so each lookup in FindOmmlInCache is a single dictionary
                // hit rather than a scan of all keys.
                var normalizedCache = BuildNormalizedCache(cache);

                ReportProgress("正在提取文档中的公式...", 20);

                // Body paragraphs come first and table cell paragraphs after them, so list order
                // is not document order when tables sit between paragraphs.
                var formulas = ExtractFormulasFromWord(body);
                // Counted only for the progress message; repeated formulas are still replaced one
                // by one, since each record points at its own paragraphs.
                var unique = formulas.Select(f => f.LatexContent).Distinct().ToList();
                ReportProgress($"提取到 {unique.Count} 个唯一公式", 40);

                // Checked after extraction, so the 40 report is still sent before returning
                // without Save.
                if (formulas.Count == 0)
                {
                    ReportProgress("未找到需要替换的公式", 100);
                    return;
                }

                int replacedCount = 0;
                int total = formulas.Count;
                
                for (int fIdx = formulas.Count - 1; fIdx >= 0; fIdx--)
                {
                    var formula = formulas[fIdx];
                    
                    // Step number counts up as fIdx counts down: with total = 4, fIdx = 3 gives 40
                    // + 1 × 50 / 4 = 52.5, and fIdx = 0 gives 90, so this phase spans 40 to 90.
                    double progress = 40 + ((total - fIdx) * 50.0 / total);
                    string ommlContent = FindOmmlInCache(formula.LatexContent, cache, normalizedCache);

                    // A missing entry leaves the formula's text in place; a replacement that
                    // throws is turned into false inside ReplaceFormula and skipped the same way.
                    if (ommlContent != null)
                    {
                        ReportProgress($"正在替换公式 ({(total - fIdx)}/{total}): {Truncate(formula.LatexContent, 30)}", progress);
                        
                        if (ReplaceFormula(formula, ommlContent))
                        {
                            replacedCount++;
                        }
                    }
                }

                // Writes the edited main part into the temp file; the using block then closes the
                // package.
                mainPart.Document.Save();
                ReportProgress("公式替换完成", 100);
            }
        }

        /// <summary>
        /// Maps each whitespace-normalized key to its value. When two keys normalize to the same
        /// string, such as "a  + b" and "a +\nb" both giving "a + b", the one enumerated first is
        /// kept.
        /// </summary>
        private Dictionary<string, string> BuildNormalizedCache(Dictionary<string, string> cache)
        {
            var normalized = new Dictionary<string, string>();
            foreach (var kvp in cache)
            {
                var key = NormalizeForMatch(kvp.Key);
                if (!normalized.ContainsKey(key))
                {
                    normalized[key] = kvp.Value;
                }
            }
            return normalized;
        }

        private string NormalizeForMatch(string latex)
        {
            if (string.IsNullOrEmpty(latex)) return "";
            // Trims both ends and turns each run of whitespace, newlines included, into one space:
            // " x\n\n+ y " becomes "x + y".
            return Regex.Replace(latex.Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Looks only at paragraphs that are direct children of the body and of cells in top-level
        /// tables; paragraphs in nested tables or other containers are not scanned.
        /// </summary>
        private List<WordFormula> ExtractFormulasFromWord(Body body)
        {
            var formulas = new List<WordFormula>();

            var paragraphs = body.Elements<Paragraph>().ToList();
            ExtractFormulasFromParagraphList(paragraphs, formulas);

            foreach (var table in body.Elements<Table>())
            {
                foreach (var row in table.Elements<TableRow>())
                {
                    foreach (var cell in row.Elements<TableCell>())
                    {
                        var cellParagraphs = cell.Elements<Paragraph>().ToList();
                        ExtractFormulasFromParagraphList(cellParagraphs, formulas);
                    }
                }
            }

            return formulas;
        }

        /// <summary>
        /// Walks the list with index i and tries, in order: a lone "$$" fence, a "$$" opening that
        /// closes on a later line, a "$$...$$" line, a lone "\[" fence, a "\[...\]" line, then
        /// inline $$ and $ spans. A block match moves i past the paragraphs it used and skips the
        /// inline scans. When a fenced block never closes, the same paragraph falls through to the
        /// later tests.
        /// </summary>
        private void ExtractFormulasFromParagraphList(List<Paragraph> paragraphs, List<WordFormula> formulas)
        {
            int i = 0;
            while (i < paragraphs.Count)
            {
                var para = paragraphs[i];
                var text = para.InnerText;
                var trimmedText = text.Trim();

                // A paragraph holding only "$$", with surrounding spaces ignored, opens a fenced
                // block; the closing fence is the next paragraph whose trimmed text is exactly
                // "$$".
                if (trimmedText == "$$")
                {
                    var startParagraphs = new List<Paragraph> { para };
                    var contentParts = new List<string>();
                    int j = i + 1;
                    bool foundEnd = false;

                    while (j < paragraphs.Count)
                    {
                        var nextPara = paragraphs[j];
                        var nextText = nextPara.InnerText;
                        var nextTrimmed = nextText.Trim();
                        // Both fences go into the paragraph list along with the content lines, so
                        // the replacement can remove all of them; only the content lines are
                        // joined into the LaTeX.
                        startParagraphs.Add(nextPara);

                        if (nextTrimmed == "$$")
                        {
                            foundEnd = true;
                            break;
                        }
                        contentParts.Add(nextText);
                        j++;
                    }

                    // With no closing fence, or with "$$" directly followed by "$$", nothing is
                    // recorded and the tests below run on this paragraph; in the second case the
                    // closing "$$" is then tried as a new opening. Content that is only whitespace
                    // is dropped, but its paragraphs are still skipped over.
                    if (foundEnd && contentParts.Count > 0)
                    {
                        var fullContent = string.Join("\n", contentParts).Trim();
                        if (!string.IsNullOrWhiteSpace(fullContent))
                        {
                            formulas.Add(new WordFormula
                            {
                                LatexContent = fullContent,
                                Type = FormulaType.BlockMultiParagraph,
                                Paragraphs = startParagraphs
                            });
                        }
                        i = j + 1;
                        continue;
                    }
                }

                // Opening line carries formula text after "$$", as in "$$ a +" followed by "b $$".
                // The block closes at the first later paragraph whose trimmed text ends with "$$".
                // All lines, both ends included, are joined with "\n" and then stripped of the
                // outer delimiters.
                if (trimmedText.StartsWith("$$") && !trimmedText.EndsWith("$$"))
                {
                    var multiParagraphs = new List<Paragraph> { para };
                    var fullContentParts = new List<string> { text };
                    int j = i + 1;
                    bool foundEnd = false;
                    while (j < paragraphs.Count)
                    {
                        var nextPara = paragraphs[j];
                        var nextText = nextPara.InnerText;
                        var nextTrimmed = nextText.Trim();
                        multiParagraphs.Add(nextPara);
                        fullContentParts.Add(nextText);
                        if (nextTrimmed.EndsWith("$$"))
                        {
                            foundEnd = true;
                            break;
                        }
                        j++;
                    }
                    if (foundEnd)
                    {
                        var fullContent = string.Join("\n", fullContentParts);
                        var latexContent = StripBlockDelimiters(fullContent, "$$", "$$");
                        if (!string.IsNullOrWhiteSpace(latexContent))
                        {
                            formulas.Add(new WordFormula
                            {
                                LatexContent = latexContent,
                                Type = FormulaType.BlockMultiParagraph,
                                Paragraphs = multiParagraphs
                            });
                        }
                        i = j + 1;
                        continue;
                    }
                }
                else if (trimmedText.StartsWith("$$") && trimmedText.EndsWith("$$") && trimmedText.Length > 4)
                {
                    // Length over 4 guarantees at least one character between the delimiters, so
                    // "$$$$" is not taken; "$$ E=mc^2 $$" yields "E=mc^2".
                    var latexContent = trimmedText.Substring(2, trimmedText.Length - 4).Trim();
                    if (!string.IsNullOrWhiteSpace(latexContent))
                    {
                        formulas.Add(new WordFormula
                        {
                            LatexContent = latexContent,
                            Type = FormulaType.BlockSingleParagraph,
                            Paragraphs = new List<Paragraph> { para }
                        });
                    }
                    i++;
                    continue;
                }

                // Lone "\[" fence, handled like a lone "$$": both fences are kept in the paragraph
                // list, and only the lines between them, trimmed as a whole, form the LaTeX.
                if (trimmedText == @"\[")
                {
                    var multiParagraphs = new List<Paragraph> { para };
                    var fullContentParts = new List<string>();
                    int j = i + 1;
                    bool foundEnd = false;
                    while (j < paragraphs.Count)
                    {
                        var nextPara = paragraphs[j];
                        var nextText = nextPara.InnerText;
                        var nextTrimmed = nextText.Trim();
                        multiParagraphs.Add(nextPara);
                        if (nextTrimmed == @"\]")
                        {
                            foundEnd = true;
                            break;
                        }
                        fullContentParts.Add(nextText);
                        j++;
                    }
                    if (foundEnd && fullContentParts.Count > 0)
                    {
                        var latexContent = string.Join("\n", fullContentParts).Trim();
                        if (!string.IsNullOrWhiteSpace(latexContent))
                        {
                            formulas.Add(new WordFormula
                            {
                                LatexContent = latexContent,
                                Type = FormulaType.BlockMultiParagraph,
                                Paragraphs = multiParagraphs
                            });
                        }
                        i = j + 1;
                        continue;
                    }
                }
                else if (trimmedText.StartsWith(@"\[") && trimmedText.EndsWith(@"\]") && trimmedText.Length > 4)
                {
                    // Drops the two-character "\[" and "\]" from "\[ x \]" and trims, giving "x".
                    var latexContent = trimmedText.Substring(2, trimmedText.Length - 4).Trim();
                    if (!string.IsNullOrWhiteSpace(latexContent))
                    {
                        formulas.Add(new WordFormula
                        {
                            LatexContent = latexContent,
                            Type = FormulaType.BlockSingleParagraph,
                            Paragraphs = new List<Paragraph> { para }
                        });
                    }
                    i++;
                    continue;
                }

                // Runs only when the trimmed paragraph neither starts nor ends with "$$", so a
                // line that failed the block tests above is not rescanned here. Each match keeps
                // its offset in the untrimmed text and the whole matched text with delimiters,
                // which ReplaceInlineFormula searches for.
                if (text.Contains("$$") && !trimmedText.StartsWith("$$") && !trimmedText.EndsWith("$$"))
                {
                    // Non-greedy, so "$$a$$ and $$b$$" gives two matches; Singleline lets a span
                    // cross a newline inside the paragraph text. Content of 2000 characters or
                    // more is ignored.
                    var matches = Regex.Matches(text, @"\$\$(.+?)\$\$", RegexOptions.Singleline);
                    foreach (Match m in matches)
                    {
                        var latexContent = m.Groups[1].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(latexContent) && latexContent.Length < 2000)
                        {
                            formulas.Add(new WordFormula
                            {
                                LatexContent = latexContent,
                                Type = FormulaType.Inline,
                                Paragraphs = new List<Paragraph> { para },
                                InlineStartIndex = m.Index,
                                InlineFullPattern = m.Value
                            });
                        }
                    }
                }

                // Single-dollar spans are scanned in every paragraph that reaches this point,
                // including ones that already gave $$ spans above. Content is capped below 500
                // characters.
                if (text.Contains("$"))
                {
                    // The lookarounds and the [^\$\n] class keep "$$a$$" from matching: its first
                    // dollar is followed by another, its second is preceded by one, and the dollar
                    // after "a" is followed by another.
                    var inlineMatches = Regex.Matches(text, @"(?<!\$)\$([^\$\n]+?)\$(?!\$)");
                    foreach (Match m in inlineMatches)
                    {
                        var latexContent = m.Groups[1].Value.Trim();
                        if (!string.IsNullOrWhiteSpace(latexContent) && latexContent.Length < 500)
                        {
                            formulas.Add(new WordFormula
                            {
                                LatexContent = latexContent,
                                Type = FormulaType.Inline,
                                Paragraphs = new List<Paragraph> { para },
                                InlineStartIndex = m.Index,
                                InlineFullPattern = m.Value
                            });
                        }
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// Removes one leading startDelim and one trailing endDelim after trimming, then trims
        /// again: "$$ a\n+ b $$" becomes "a\n+ b". Either delimiter may be absent.
        /// </summary>
        private string StripBlockDelimiters(string content, string startDelim, string endDelim)
        {
            var result = content.Trim();
            if (result.StartsWith(startDelim))
            {
                result = result.Substring(startDelim.Length);
            }
            if (result.EndsWith(endDelim))
            {
                result = result.Substring(0, result.Length - endDelim.Length);
            }
            return result.Trim();
        }

        /// <summary>
        /// Returns the OMML string for a LaTeX key, or null. Lookups go from strictest to loosest:
        /// exact key, whitespace-normalized key, then the same two with &amp;gt;, &amp;lt; and
        /// &amp;amp; decoded. A formula read as "a&amp;lt;b" finds the key "a&lt;b" on the third
        /// lookup, and "a &amp;lt;  b" finds "a &lt; b" on the fourth.
        /// </summary>
        private string? FindOmmlInCache(string latex, Dictionary<string, string> originalCache, Dictionary<string, string> normalizedCache)
        {
            if (originalCache.TryGetValue(latex, out string? result))
            {
                return result;
            }

            var normalized = NormalizeForMatch(latex);
            if (normalizedCache.TryGetValue(normalized, out result))
            {
                return result;
            }

            // &amp; is decoded last so that "&amp;gt;" becomes "&gt;" and not ">". Each of the
            // four lookups runs only if the one before it missed.
            var unescaped = latex.Replace("&gt;", ">").Replace("&lt;", "<").Replace("&amp;", "&");
            if (originalCache.TryGetValue(unescaped, out result))
            {
                return result;
            }

            var normalizedUnescaped = NormalizeForMatch(unescaped);
            if (normalizedCache.TryGetValue(normalizedUnescaped, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Dispatches on the record type and turns any exception into false; edits made before the
        /// exception are not rolled back.
        /// </summary>
        private bool ReplaceFormula(WordFormula formula, string omml)
        {
            try
            {
                switch (formula.Type)
                {
                    case FormulaType.BlockMultiParagraph:
                        return ReplaceBlockFormulaMultiParagraph(formula, omml);

                    case FormulaType.BlockSingleParagraph:
                        return ReplaceBlockFormulaSingleParagraph(formula, omml);

                    case FormulaType.Inline:
                        return ReplaceInlineFormula(formula, omml);

                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the block's first paragraph (the opening fence or first formula line) as the
        /// formula paragraph, then detaches the rest, closing fence included. Only the tag value is
        /// used from ExtractTag; the OMML itself comes from the dictionary as it is.
        /// </summary>
        private bool ReplaceBlockFormulaMultiParagraph(WordFormula formula, string omml)
        {
            if (formula.Paragraphs.Count == 0) return false;
            var firstPara = formula.Paragraphs[0];
            // A paragraph no longer attached to the tree is refused, so the record changes
            // nothing.
            if (firstPara.Parent == null) return false;

            var (tagValue, _) = ExtractTag(formula.LatexContent);
            var ommlElement = CreateOmmlElement(omml, formula.LatexContent, formula.Type);
            
            BuildBlockFormulaWithTag(firstPara, ommlElement, tagValue);
            
            // Index 0 is skipped because that paragraph now holds the formula; paragraphs already
            // detached are passed over.
            for (int i = formula.Paragraphs.Count - 1; i >= 1; i--)
            {
                var para = formula.Paragraphs[i];
                if (para.Parent != null)
                {
                    para.Remove();
                }
            }
            return true;
        }

        /// <summary>
        /// Same as the multi-paragraph case, except that the one paragraph is rebuilt in place and
        /// nothing is removed.
        /// </summary>
        private bool ReplaceBlockFormulaSingleParagraph(WordFormula formula, string omml)
        {
            if (formula.Paragraphs.Count == 0) return false;
            var para = formula.Paragraphs[0];
            if (para.Parent == null) return false;

            var (tagValue, _) = ExtractTag(formula.LatexContent);
            var ommlElement = CreateOmmlElement(omml, formula.LatexContent, formula.Type);
            
            BuildBlockFormulaWithTag(para, ommlElement, tagValue);
            return true;
        }

        /// <summary>
        /// Swaps one inline span for a math element and keeps the text around it. It considers only
        /// runs that are direct children of the paragraph, rebuilds character offsets across them,
        /// and finds the first occurrence of the delimited pattern. The runs that pattern touches
        /// are replaced by up to three pieces: text before, the math element, text after.
        /// </summary>
        private bool ReplaceInlineFormula(WordFormula formula, string omml)
        {
            if (formula.Paragraphs.Count == 0) return false;
            var para = formula.Paragraphs[0];
            if (para.Parent == null) return false;

            // The pattern keeps its delimiters, e.g. "$x^2$", so the span is located again in the
            // runs as they are now, after any earlier replacements in the same paragraph.
            string fullPattern = formula.InlineFullPattern;
            if (string.IsNullOrEmpty(fullPattern)) return false;

            // 获取段落中的所有直接 Run
            var runs = para.Elements<Run>().ToList();
            if (runs.Count == 0) return false;

            // 按字符位置串联所有 Run（含 InnerText 的长度）
            var runSegments = new List<(int Start, int Length, Run Run)>();
            // Worked example: runs "Let ", "$x", "^2$ be" give segments (0,4), (4,2), (6,6), and
            // pattern "$x^2$" gives fStart = 4, fEnd = 9.
            int pos = 0;
            foreach (var run in runs)
            {
                var t = run.InnerText;
                runSegments.Add((pos, t.Length, run));
                pos += t.Length;
            }

            // 在拼接后的完整文本中定位公式的起始和结束索引
            string fullText = string.Concat(runs.Select(r => r.InnerText));
            int fStart = fullText.IndexOf(fullPattern);
            if (fStart < 0) return false;
            int fEnd = fStart + fullPattern.Length;

            // 找到包含公式各部分的 Run 范围
            int firstIdx = -1, lastIdx = -1;
            // Continuing the example: run 0 ends at 4, which does not pass fStart, so it is
            // skipped; run 1, ending at 6, is the first to pass 4; run 2, ending at 12, is the
            // first whose end reaches 9. So firstIdx = 1 and lastIdx = 2.
            for (int i = 0; i < runSegments.Count; i++)
            {
                var (s, len, _) = runSegments[i];
                if (firstIdx < 0 && fStart < s + len)
                    firstIdx = i;
                if (fEnd <= s + len)
                {
                    lastIdx = i;
                    break;
                }
            }
            if (firstIdx < 0 || lastIdx < 0) return false;

            var firstSeg = runSegments[firstIdx];
            var lastSeg = runSegments[lastIdx];

            string firstText = firstSeg.Run.InnerText;
            string lastText = lastSeg.Run.InnerText;

            // In the example, 4 − 4 = 0 characters of run 1 stay before the formula, and run 2
            // keeps its text from 9 − 6 = 3 onward, i.e. " be".
            int firstLocalStart = fStart - firstSeg.Start;
            int lastLocalEnd = fEnd - lastSeg.Start;

            string beforePart = firstText.Substring(0, firstLocalStart);
            string afterPart = lastText.Substring(lastLocalEnd);

            // 克隆第一个 Run 的属性（保留格式）
            var runProps = (firstSeg.Run.GetFirstChild<RunProperties>())?.CloneNode(true) as RunProperties;

            // 删除相关 Run
            for (int i = firstIdx; i <= lastIdx; i++)
            {
                var r = runSegments[i].Run;
                if (r.Parent != null) r.Remove();
            }

            // 记录上一个未被修改的 Run（用于插入位置锚定）
            OpenXmlElement? anchorRun = para.ParagraphProperties;
            // The run just before the removed range stays in the paragraph, so it anchors the
            // inserts. When the formula began in the first run, the inserts go right after the
            // paragraph properties, or to position 0 when there are none.
            if (firstIdx > 0)
                anchorRun = runSegments[firstIdx - 1].Run;

            // Both the before and after text take the first affected run's formatting, each as a
            // single Text element with spaces preserved.
            if (!string.IsNullOrEmpty(beforePart))
            {
                var beforeRun = new Run();
                if (runProps != null) beforeRun.AppendChild(runProps.CloneNode(true));
                beforeRun.AppendChild(new Text(beforePart) { Space = SpaceProcessingModeValues.Preserve });
                
                if (anchorRun != null)
                    para.InsertAfter(beforeRun, anchorRun);
                else
                    para.InsertAt(beforeRun, 0);
                
                anchorRun = beforeRun;
            }

            // m:oMath (or the fallback run) is a child of the paragraph; a run cannot hold it.
            var formulaRun = CreateOmmlElement(omml, formula.LatexContent, formula.Type);
            
            if (anchorRun != null)
                para.InsertAfter(formulaRun, anchorRun);
            else
                para.InsertAt(formulaRun, 0);
            
            anchorRun = formulaRun;

            // In the example this adds " be" after the math element; each new run gets its own
            // clone of the saved properties, since an element can have only one parent.
            if (!string.IsNullOrEmpty(afterPart))
            {
                var afterRun = new Run();
                if (runProps != null) afterRun.AppendChild(runProps.CloneNode(true));
                afterRun.AppendChild(new Text(afterPart) { Space = SpaceProcessingModeValues.Preserve });
                para.InsertAfter(afterRun, anchorRun);
            }

            return true;
        }

        /// <summary>
        /// Parses the dictionary value as XML and wraps its first element whose local name is
        /// oMath, in any namespace, so a value with an m:oMathPara wrapper still yields the inner
        /// equation. If parsing fails or no oMath exists, it returns a run in Cambria Math. That
        /// run shows the LaTeX re-wrapped in $$ for block types and $ for inline ones, so \[...\]
        /// formulas also fall back to $$...$$.
        /// </summary>
        private OpenXmlElement CreateOmmlElement(string omml, string latexFallback, FormulaType formulaType = FormulaType.Inline)
        {
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(omml);
                var ommlNode = doc.SelectSingleNode("//*[local-name()='oMath']");
                
                if (ommlNode != null)
                {
                    return new Math.OfficeMath(ommlNode.OuterXml);
                }
            }
            catch (Exception)
            {
            }

            string fallbackText = formulaType == FormulaType.BlockSingleParagraph || 
                                  formulaType == FormulaType.BlockMultiParagraph
                                  ? $"$${latexFallback}$$"
                                  : $"${latexFallback}$";

            var run = new Run();
            var runProps = new RunProperties();
            runProps.AppendChild(new RunFonts { Ascii = "Cambria Math", HighAnsi = "Cambria Math" });
            run.AppendChild(runProps);
            run.AppendChild(new Text(fallbackText) { Space = SpaceProcessingModeValues.Preserve });
            return run;
        }

        /// <summary>
        /// Takes the first \tag{...} and returns its trimmed content along with the LaTeX minus
        /// every tag: "E=mc^2 \tag{1.2}" gives ("1.2", "E=mc^2"). Without a tag the LaTeX comes
        /// back unchanged with a null tag.
        /// </summary>
        private (string? tagValue, string latexForParsing) ExtractTag(string latex)
        {
            var tagMatch = Regex.Match(latex, @"\\tag\{([^}]*)\}");
            if (tagMatch.Success)
            {
                var tagValue = tagMatch.Groups[1].Value.Trim();
                var cleanLatex = Regex.Replace(latex, @"\s*\\tag\{[^}]*\}", "").Trim();
                return (tagValue, cleanLatex);
            }
            return (null, latex);
        }

        /// <summary>
        /// Computes page width minus left and right margins from the first section properties that
        /// are a direct child of the body. Missing or zero values fall back to 11906, 1440 and
        /// 1440. A result not strictly between 3000 and 20000, or any exception, gives 9026.
        /// Example: width 12240 with 1800 margins gives 8640.
        /// </summary>
        private int GetPageTextWidthTwips(Body body)
        {
            try
            {
                SectionProperties? sectionProps = body.Elements<SectionProperties>().FirstOrDefault();
                if (sectionProps != null)
                {
                    PageSize? pageSize = sectionProps.GetFirstChild<PageSize>();
                    PageMargin? pageMargin = sectionProps.GetFirstChild<PageMargin>();
                    
                    int pageWidth = 11906;
                    int marginLeft = 1440;
                    int marginRight = 1440;
                    
                    if (pageSize?.Width != null && pageSize.Width.Value > 0)
                        pageWidth = (int)pageSize.Width.Value;
                    if (pageMargin?.Left != null && pageMargin.Left.Value > 0)
                        marginLeft = (int)pageMargin.Left.Value;
                    if (pageMargin?.Right != null && pageMargin.Right.Value > 0)
                        marginRight = (int)pageMargin.Right.Value;
                    
                    int textWidth = pageWidth - marginLeft - marginRight;
                    if (textWidth > 3000 && textWidth < 20000)
                        return textWidth;
                }
            }
            catch (Exception)
            {
            }
            return 9026;
        }

        /// <summary>
        /// Empties the paragraph, keeps a clone of its properties and rebuilds it. With a tag it
        /// sets a centre tab at half the text width and a right tab at the full width, then appends
        /// tab, formula, tab and "(tag)", so the equation is centred and the number sits flush
        /// right; with 9026 twips the stops are at 4513 and 9026. Without a tag it centres the
        /// paragraph and appends only the formula.
        /// </summary>
        private void BuildBlockFormulaWithTag(Paragraph para, OpenXmlElement ommlElement, string? tagValue)
        {
            var originalParaProps = para.ParagraphProperties?.CloneNode(true) as ParagraphProperties;
            
            // Every child goes, including the delimiter text and the original properties, which
            // were cloned just above.
            var childrenToRemove = para.ChildElements.ToList();
            foreach (var child in childrenToRemove)
                child.Remove();

            var paraProps = originalParaProps ?? new ParagraphProperties();
            // Indentation is dropped in both layouts so that an indent carried over from the text
            // paragraph does not shift the formula.
            paraProps.Indentation = null;
            
            if (!string.IsNullOrEmpty(tagValue))
            {
                // Justification is cleared so the tab stops, not paragraph alignment, place the
                // formula and the number.
                paraProps.Justification = null;
                
                int contentCenter = _pageTextWidthTwips / 2;
                int contentRight = _pageTextWidthTwips;
                
                // The paragraph's own tab stops are removed so that only the two new stops are set
                // on it.
                paraProps.GetFirstChild<Tabs>()?.Remove();
                
                var tabs = new Tabs();
                tabs.AppendChild(new TabStop { Val = TabStopValues.Center, Position = contentCenter });
                tabs.AppendChild(new TabStop { Val = TabStopValues.Right, Position = contentRight });
                paraProps.Tabs = tabs;
                
                // Properties are appended first because paragraph properties must precede the
                // paragraph's content.
                para.AppendChild(paraProps);
                
                var tabRun0 = new Run();
                tabRun0.AppendChild(new TabChar());
                para.AppendChild(tabRun0);
                
                para.AppendChild(ommlElement);
                
                var tabRun1 = new Run();
                tabRun1.AppendChild(new TabChar());
                para.AppendChild(tabRun1);
                
                var numRun = new Run();
                var numText = new Text($"({tagValue})") { Space = SpaceProcessingModeValues.Preserve };
                numRun.AppendChild(numText);
                para.AppendChild(numRun);
            }
            else
            {
                paraProps.Justification = new Justification { Val = JustificationValues.Center };
                para.AppendChild(paraProps);
                para.AppendChild(ommlElement);
            }
        }

        /// <summary>
        /// Does nothing when no callback is set.
        /// </summary>
        private void ReportProgress(string message, double progress)
        {
            _progressCallback?.Invoke(message, progress);
        }

        /// <summary>
        /// Flattens the text to one line ("\n" becomes "|", "\r" is removed) and cuts it to
        /// maxLength characters plus "...": a 40-character formula shows its first 30 characters
        /// followed by "...".
        /// </summary>
        private string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var singleLine = text.Replace("\n", "|").Replace("\r", "");
            return singleLine.Length <= maxLength ? singleLine : singleLine.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// One formula found during extraction: its LaTeX without delimiters, its shape, and the
        /// paragraphs it occupies.
        /// </summary>
        private class WordFormula
        {
            public string LatexContent { get; set; } = "";
            public FormulaType Type { get; set; }
            /// <summary>
            /// For fenced blocks this includes the fence paragraphs; the first entry is the one
            /// rebuilt and the rest are removed. Inline and single-line records hold one paragraph.
            /// </summary>
            public List<Paragraph> Paragraphs { get; set; } = new();
            /// <summary>
            /// Offset of the match in the untrimmed paragraph text at extraction time; the
            /// replacement locates the span by InlineFullPattern.
            /// </summary>
            public int InlineStartIndex { get; set; } = 0;
            /// <summary>
            /// Matched text including delimiters, e.g. "$x^2$" or "$$a+b$$"; left empty for block
            /// records.
            /// </summary>
            public string InlineFullPattern { get; set; } = "";
        }

        /// <summary>
        /// Block types come from both $$ and \[ delimiters; the type selects the replace method and
        /// the delimiters of the fallback text.
        /// </summary>
        private enum FormulaType
        {
            Inline,
            BlockSingleParagraph,
            BlockMultiParagraph
        }
    }
}
