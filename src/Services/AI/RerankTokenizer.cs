/*
 * Tokenizes text for a cross-encoder reranker using two binary asset files loaded by TryLoad: a
 * code-point replacement map and a scored piece vocabulary. EncodePair sends the query and the
 * passage through EncodeSequence. That step normalizes the text, splits it on whitespace into
 * words that each start with the metaspace marker, and segments every word with Viterbi into the
 * highest-scoring piece ids. The two id lists are then trimmed to fit the length limit and wrapped
 * in special ids with a full attention mask. Nothing modifies the loaded tables after
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// bge-reranker-base 的 XLM-RoBERTa SentencePiece 分词器（C#）。
    /// 读取 norm_map.bin（字符归一映射表）与 unigram.bin（Unigram 词表及分数），
    /// 归一后按空白切分，再以 Viterbi 分段取最大总分。
    /// </summary>
    public sealed class XlmRobertaTokenizer
    {
        /// <summary>
        /// Four special ids frame a pair, so the content budget is ModelMaxLength minus 4, i.e. 508
        /// ids by default.
        /// </summary>
        public const int SpecialTokensPerPair = 4; // <s>...</s></s>...</s> (RoBERTa pair)
        public const int ModelMaxLength = 512;
        /// <summary>
        /// Each magic value is compared with the first int32 of its file to reject files of another
        /// layout.
        /// </summary>
        const int NormMapMagic = 1313821261;
        const int UnigramMagic = 1431193927;
        /// <summary>
        /// Prefixed to every word by PreTokenize, standing in for the whitespace before it.
        /// </summary>
        const char MetaspaceChar = '\u2581';

        readonly Dictionary<int, string> _normMap;
        readonly Dictionary<string, Piece> _vocab;
        readonly int _unkId;
        readonly int _maxPieceChars;
        /// <summary>
        /// Lowest score in the vocabulary; Viterbi charges it for one unknown code point.
        /// </summary>
        readonly float _minScore;

        XlmRobertaTokenizer(Dictionary<int, string> normMap, Dictionary<string, Piece> vocab,
            int unkId, int maxPieceChars, float minScore)
        {
            _normMap = normMap;
            _vocab = vocab;
            _unkId = unkId;
            _maxPieceChars = maxPieceChars;
            _minScore = minScore;
        }

        public int VocabSize => _vocab.Count;
        public int UnkTokenId => _unkId;
        public int NormMapSize => _normMap.Count;
        public int MaxPieceChars => _maxPieceChars;

        /// <summary>
        /// Returns null with a message in error on any failure, exceptions included, and returns a
        /// tokenizer with error null on success. After the magic, unigram.bin holds count, unknown
        /// id and longest piece length as int32. Each piece then follows as an int32 byte length, a
        /// float score and UTF-8 bytes, and a piece's id is its position in the file.
        /// </summary>
        public static XlmRobertaTokenizer TryLoad(string assetDir, out string error)
        {
            error = null;
            try
            {
                var normPath = Path.Combine(assetDir, "norm_map.bin");
                var unigramPath = Path.Combine(assetDir, "unigram.bin");
                if (!File.Exists(normPath)) { error = "缺少分词归一表 norm_map.bin"; return null; }
                if (!File.Exists(unigramPath)) { error = "缺少分词词表 unigram.bin"; return null; }

                var normMap = ReadNormMap(normPath);
                using var stream = new FileStream(unigramPath, FileMode.Open, FileAccess.Read);
                using var reader = new BinaryReader(stream);
                if (reader.ReadInt32() != UnigramMagic)
                {
                    error = "unigram.bin 魔数不符（铲平脚本产物过期）";
                    return null;
                }
                int count = reader.ReadInt32();
                int unkId = reader.ReadInt32();
                int maxPieceChars = reader.ReadInt32();
                // Header values of zero or less are rejected before the dictionary is sized from
                // count.
                if (count <= 0 || unkId < 0 || maxPieceChars <= 0)
                {
                    error = string.Format(CultureInfo.InvariantCulture,
                        "unigram.bin 表头异常 count={0} unk={1} maxPiece={2}",
                        count, unkId, maxPieceChars);
                    return null;
                }
                var vocab = new Dictionary<string, Piece>(count, StringComparer.Ordinal);
                float minScore = float.PositiveInfinity;
                for (int id = 0; id < count; id++)
                {
                    int byteLength = reader.ReadInt32();
                    float score = reader.ReadSingle();
                    string piece = Encoding.UTF8.GetString(reader.ReadBytes(byteLength));
                    // If a piece string appears twice, the later id overwrites the earlier one.
                    vocab[piece] = new Piece(id, score);
                    if (score < minScore) minScore = score;
                }
                return new XlmRobertaTokenizer(normMap, vocab, unkId, maxPieceChars, minScore);
            }
            catch (Exception ex)
            {
                error = "分词资产读取失败：" + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Layout: magic, entry count, then per entry an int32 code point, an int32 byte length and
        /// that many UTF-8 bytes; a magic mismatch throws, which TryLoad turns into its error
        /// message.
        /// </summary>
        static Dictionary<int, string> ReadNormMap(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var reader = new BinaryReader(stream);
            if (reader.ReadInt32() != NormMapMagic)
                throw new InvalidDataException("norm_map.bin 魔数不符");
            int count = reader.ReadInt32();
            var map = new Dictionary<int, string>(count);
            for (int i = 0; i < count; i++)
            {
                int codepoint = reader.ReadInt32();
                map[codepoint] = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            }
            return map;
        }

        /// <summary>
        /// Splits normalized text at whitespace, drops the whitespace and prefixes each word with
        /// the metaspace. Example: "a b" gives ▁a and ▁b. Leading whitespace adds nothing, trailing
        /// whitespace yields a lone ▁ word, and empty input yields no words.
        /// </summary>
        internal List<string> PreTokenize(string text)
        {
            string normalized = Normalize(text);
            var words = new List<string>();
            var current = new StringBuilder();
            bool started = false;
            foreach (var rune in normalized.EnumerateRunes())
            {
                if (IsMetaspaceBoundary(rune.Value))
                {
                    if (started)
                    {
                        words.Add(MetaspaceChar + current.ToString());
                        current.Clear();
                    }
                    started = true;
                }
                else
                {
                    AppendRune(current, rune.Value);
                    started = true;
                }
            }
            if (started)
                words.Add(MetaspaceChar + current.ToString());
            return words;
        }

        /// <summary>
        /// Only BMP characters are tested, so code points above 0xFFFF never split a word.
        /// </summary>
        static bool IsMetaspaceBoundary(int codepoint)
            => codepoint <= 0xFFFF && char.IsWhiteSpace((char)codepoint);

        static void AppendRune(StringBuilder sb, int codepoint)
        {
            if (codepoint <= 0xFFFF)
            {
                sb.Append((char)codepoint);
                return;
            }
            sb.Append(char.ConvertFromUtf32(codepoint));
        }

        /// <summary>
        /// Replaces each code point found in the map with its replacement string and keeps the
        /// rest. It then collapses runs of ASCII spaces to one space, leaving other whitespace
        /// characters uncollapsed.
        /// </summary>
        internal string Normalize(string text)
        {
            var mapped = new StringBuilder(text.Length);
            foreach (var rune in text.EnumerateRunes())
            {
                if (_normMap.TryGetValue(rune.Value, out var replacement))
                    mapped.Append(replacement);
                else
                    AppendRune(mapped, rune.Value);
            }
            if (mapped.Length < 2) return mapped.ToString();

            // 连续空格折叠为一个
            var collapsed = new StringBuilder(mapped.Length);
            for (int i = 0; i < mapped.Length; i++)
            {
                // A space is skipped while the next char is also a space, so only the last of a
                // run survives, e.g. three spaces become one.
                if (mapped[i] == ' ' && i + 1 < mapped.Length && mapped[i + 1] == ' ')
                    continue;
                collapsed.Append(mapped[i]);
            }
            return collapsed.ToString();
        }

        /// <summary>
        /// best[i] is the highest total score of any segmentation of the first i code points, and
        /// previous and tokenAt record the last piece on that path. Positions no piece reaches stay
        /// at negative infinity and are skipped as starts.
        /// </summary>
        internal List<int> Viterbi(string word)
        {
            var codepoints = Codepoints(word);
            int length = codepoints.Count;
            var best = new double[length + 1];
            var previous = new int[length + 1];
            var tokenAt = new int[length + 1];
            Array.Fill(best, double.NegativeInfinity);
            best[0] = 0d;
            // A code point takes at most two UTF-16 chars, so this buffer fits any candidate
            // piece.
            var buffer = new char[2 * _maxPieceChars];

            for (int start = 0; start < length; start++)
            {
                if (double.IsNegativeInfinity(best[start])) continue;
                int maxLen = Math.Min(_maxPieceChars, length - start);
                bool matched = false;
                for (int len = 1; len <= maxLen; len++)
                {
                    string piece = TakePiece(codepoints, start, len, buffer);
                    if (!_vocab.TryGetValue(piece, out var entry)) continue;
                    matched = true;
                    double score = best[start] + entry.Score;
                    if (score > best[start + len])
                    {
                        best[start + len] = score;
                        previous[start + len] = start;
                        tokenAt[start + len] = entry.Id;
                    }
                }
                // When no vocabulary piece starts here, one code point becomes the unknown id at
                // the minimum score. Every reachable start thus reaches a later position, so the
                // end of the word is reachable for the backtrack.
                if (!matched && best[start] + _minScore > best[start + 1])
                {
                    best[start + 1] = best[start] + _minScore;
                    previous[start + 1] = start;
                    tokenAt[start + 1] = _unkId;
                }
            }

            // Walks back from the end through previous to collect piece end positions, then
            // reverses them into left-to-right order.
            var ends = new List<int>();
            for (int pos = length; pos > 0; pos = previous[pos])
                ends.Add(pos);
            ends.Reverse();

            // 相邻的未知片段合并为一个 unk
            var ids = new List<int>(ends.Count);
            // TryLoad rejects a negative unknown id, so -1 never matches and the first id is
            // always kept; e.g. unk, unk, 7 becomes unk, 7.
            int lastId = -1;
            foreach (int end in ends)
            {
                int id = tokenAt[end];
                if (id == _unkId && lastId == _unkId) continue;
                ids.Add(id);
                lastId = id;
            }
            return ids;
        }

        static List<int> Codepoints(string s)
        {
            var result = new List<int>(s.Length);
            foreach (var rune in s.EnumerateRunes())
                result.Add(rune.Value);
            return result;
        }

        /// <summary>
        /// Writes the UTF-16 form of length code points from start into the shared buffer, using a
        /// high and low surrogate for code points above 0xFFFF.
        /// </summary>
        static string TakePiece(List<int> codepoints, int start, int length, char[] buffer)
        {
            int written = 0;
            for (int i = 0; i < length; i++)
            {
                int codepoint = codepoints[start + i];
                if (codepoint <= 0xFFFF)
                {
                    buffer[written++] = (char)codepoint;
                }
                else
                {
                    buffer[written++] = (char)(0xD800 + ((codepoint - 0x10000) >> 10));
                    buffer[written++] = (char)(0xDC00 + ((codepoint - 0x10000) & 0x3FF));
                }
            }
            return new string(buffer, 0, written);
        }

        /// <summary>
        /// Trims longest-first, keeping leading ids. Each step removes one id from the longer
        /// sequence, or one from each when tied. Example: query 10, passage 600, budget 508 gives
        /// overflow 102 and a 498-id passage. A tie with an odd overflow ends one id under the
        /// budget.
        /// </summary>
        public EncodedPair EncodePair(string query, string passage, int maxLength = ModelMaxLength)
        {
            // A maxLength below 4 gives a zero budget, which trims both sequences to nothing.
            int budget = Math.Max(0, maxLength - SpecialTokensPerPair);
            var queryIds = EncodeSequence(query);
            var passageIds = EncodeSequence(passage);
            int queryLen = queryIds.Count;
            int passageLen = passageIds.Count;
            int overflow = queryLen + passageLen - budget;
            while (overflow > 0)
            {
                if (queryLen > passageLen) { queryLen--; overflow--; }
                else if (passageLen > queryLen) { passageLen--; overflow--; }
                else { queryLen--; passageLen--; overflow -= 2; }
            }

            var ids = new List<int>(queryLen + passageLen + SpecialTokensPerPair);
            // Ids 0 and 2 fill the four special slots of the pair pattern shown at
            // SpecialTokensPerPair.
            ids.Add(0);
            for (int i = 0; i < queryLen; i++) ids.Add(queryIds[i]);
            ids.Add(2);
            ids.Add(2);
            for (int i = 0; i < passageLen; i++) ids.Add(passageIds[i]);
            ids.Add(2);

            // No padding is added, so every position is attended and the mask is all ones.
            var mask = new int[ids.Count];
            Array.Fill(mask, 1);
            return new EncodedPair(ids.ToArray(), mask, queryLen, passageLen);
        }

        internal List<int> EncodeSequence(string text)
        {
            var ids = new List<int>();
            foreach (var word in PreTokenize(text))
                ids.AddRange(Viterbi(word));
            return ids;
        }

        /// <summary>
        /// Rebuilds an id-to-piece map on every call and joins pieces with spaces; ids not in the
        /// vocabulary print as ?id followed by the number.
        /// </summary>
        internal string DecodeIds(IEnumerable<int> ids)
        {
            var byId = new Dictionary<int, string>();
            foreach (var entry in _vocab)
                byId[entry.Value.Id] = entry.Key;
            var sb = new StringBuilder();
            foreach (int id in ids)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(byId.TryGetValue(id, out var piece) ? piece : "?id" + id.ToString());
            }
            return sb.ToString();
        }

        readonly record struct Piece(int Id, float Score);
    }

    /// <summary>一条（查询，条款）编码结果。</summary>
    public sealed class EncodedPair
    {
        /// <summary>
        /// The two lengths are the query and passage id counts after trimming, excluding special
        /// ids.
        /// </summary>
        public EncodedPair(int[] ids, int[] attentionMask, int contentALength, int contentBLength)
        {
            Ids = ids;
            AttentionMask = attentionMask;
            ContentALength = contentALength;
            ContentBLength = contentBLength;
        }

        public int[] Ids { get; }
        public int[] AttentionMask { get; }
        public int ContentALength { get; }
        public int ContentBLength { get; }
    }
}
