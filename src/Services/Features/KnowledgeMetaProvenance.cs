/*
 * Encodes and decodes a per-field provenance table for an entry's structured metadata as one
 * semicolon-separated string. It also decides whether a machine write may replace an existing
 * origin. Encode walks the fixed field order, drops entries whose origin it does not recognise,
 * clamps confidence and sanitises the provider. Decode is all-or-nothing and returns an empty map
 * if any segment is malformed. CanMachineOverwrite, Describe and Label are pure helpers used when
 * merging online lookups and when showing origins in the UI.
 */
using System.Text;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 库条目结构化元数据（DOI / 期刊 / 卷期页 / arXiv 编号 / 年份）每个字段「这值从哪来」的编解码。
    ///
    /// <para><b>格式</b>：<c>字段=来源:置信度[:来源方]</c>，条目间用 <c>;</c> 分隔，
    /// 例：<c>doi=extract:95;journal=remote:80:crossref</c>。来源方可选；
    /// 编解码都走这一个类。</para>
    /// </summary>
    public static class KnowledgeMetaProvenance
    {
        /// <summary>
        /// Returned for empty input by Encode and SanitizeProvider, and used as the default
        /// Provider of Entry.
        /// </summary>
        public const string EmptyValue = "";

        /// <summary>用户手填。</summary>
        public const string OriginManual = "manual";
        /// <summary>
        /// Machine origins: under CanMachineOverwrite an extract value may be replaced by extract
        /// or remote, while a remote value may only be replaced by remote.
        /// </summary>
        public const string OriginExtract = "extract";
        public const string OriginRemote = "remote";

        /// <summary>置信度的上限。</summary>
        public const int ManualConfidence = 100;
        /// <summary>
        /// Field keys are matched exactly by IsKnownField and Encode. Decode matches them ignoring
        /// case after trimming, through KnownField.
        /// </summary>
        public const string Doi = "doi";
        public const string Journal = "journal";
        public const string VolumePages = "volume_pages";
        public const string ArxivId = "arxiv_id";
        public const string Year = "year";

        /// <summary>可以记来源的字段，也是编码时的输出顺序。</summary>
        public static readonly string[] Fields = { Doi, Journal, VolumePages, ArxivId, Year };

        /// <summary>认得的来源；别的来源编码时丢掉，解码时整串作废。</summary>
        public static readonly string[] Origins = { OriginManual, OriginExtract, OriginRemote };

        public static bool IsKnownField(string? field) => field != null && Array.IndexOf(Fields, field) >= 0;

        /// <summary>
        /// Returns the canonical spelling from Fields, so Decode stores a code such as " DOI "
        /// under "doi". Blank or unknown codes give null.
        /// </summary>
        private static string? KnownField(string? code)
            => string.IsNullOrWhiteSpace(code) ? null : Fields.FirstOrDefault(f => string.Equals(f, code.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>编码来源表；空表返回空串。来源不认得的字段不写，置信度夹到 0–100。
        /// 不含值本体。</summary>
        public static string Encode(IReadOnlyDictionary<string, Entry>? map)
        {
            if (map == null || map.Count == 0)
            {
                return EmptyValue;
            }
            // The initial capacity assumes about 16 characters per entry; the builder grows if an
            // entry is longer.
            var sb = new StringBuilder(map.Count * 16);
            // Iterating Fields rather than the map fixes the output order, and map keys outside
            // Fields are never written.
            foreach (string field in Fields)
            {
                // Array.IndexOf uses default string equality, so an origin spelled "Remote" is
                // dropped rather than written.
                if (!map.TryGetValue(field, out Entry e) || Array.IndexOf(Origins, e.Origin) < 0)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }
                // Clamping writes a confidence of 150 as 100 and -5 as 0, so Decode's range check
                // never rejects Encode's output on that account.
                sb.Append(field).Append('=').Append(e.Origin).Append(':').Append(Math.Clamp(e.Confidence, 0, ManualConfidence));
                // The provider loses ';' and ':' here, so it cannot add extra entries or segments
                // when Decode splits. For example, "crossref:api" is written as "crossref api".
                string who = SanitizeProvider(e.Provider);
                if (who.Length > 0)
                {
                    sb.Append(':').Append(who);
                }
            }
            return sb.ToString();
        }

        /// <summary>来源方最长 40 个字符，与格式冲突的定界符换成空格。</summary>
        private static string SanitizeProvider(string? provider)
        {
            if (string.IsNullOrWhiteSpace(provider))
            {
                return EmptyValue;
            }
            string t = provider.Trim();
            // Truncation happens after trimming, so the 40-character limit applies to the trimmed
            // text; delimiters replaced by spaces below do not change the length.
            if (t.Length > 40)
            {
                t = t[..40];
            }
            return t.Replace(';', ' ').Replace(':', ' ').Replace('=', ' ');
        }

        /// <summary>解码；任何一段格式不对（字段或来源不认得、字段重复、置信度越界）都返回空表。</summary>
        public static Dictionary<string, Entry> Decode(string? raw)
        {
            var map = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return map;
            }
            // Blank segments are dropped and every segment is trimmed, so "doi=extract:95;;" and a
            // trailing ';' are accepted rather than rejected.
            foreach (string part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 rejects both a segment with no '=' and an empty field name such as
                // "=remote:80".
                if (eq <= 0)
                {
                    return new Dictionary<string, Entry>();
                }
                string? field = KnownField(part[..eq]);
                if (field == null)
                {
                    return new Dictionary<string, Entry>();
                }
                if (map.ContainsKey(field))
                {
                    return new Dictionary<string, Entry>();
                }
                // Segments are trimmed but not case-folded, so the origin must match exactly while
                // the field name was matched ignoring case. For example,
                // "journal=remote:80:crossref" gives ["remote", "80", "crossref"].
                string[] segs = part[(eq + 1)..].Split(':', StringSplitOptions.TrimEntries);
                // Two segments means there is no provider. A fourth segment, as in
                // "doi=remote:80:a:b", rejects the whole string.
                if (segs.Length < 2 || segs.Length > 3)
                {
                    return new Dictionary<string, Entry>();
                }
                if (Array.IndexOf(Origins, segs[0]) < 0)
                {
                    return new Dictionary<string, Entry>();
                }
                // A confidence outside 0–100 is rejected here, whereas Encode clamps it instead.
                if (!int.TryParse(segs[1], out int c) || c < 0 || c > ManualConfidence)
                {
                    return new Dictionary<string, Entry>();
                }
                // 第三段是可选的来源方。
                map[field] = new Entry(segs[0], c, segs.Length == 3 ? segs[2] : EmptyValue);
            }
            return map;
        }

        /// <summary>机器写入能否覆盖已有来源：没有来源时可以；手填的不被覆盖，机器也不写成手填；
        /// 抽取的可被抽取或联网覆盖，联网的只被联网覆盖。</summary>
        public static bool CanMachineOverwrite(string? existingOrigin, string newOrigin)
        {
            // With no prior origin, null or empty, any write is allowed, including one whose new
            // origin is manual.
            if (string.IsNullOrEmpty(existingOrigin))
            {
                return true;
            }
            // The manual check on the existing origin comes first, so a manual value is kept
            // whatever the new origin is.
            if (existingOrigin == OriginManual)
            {
                return false;
            }
            if (newOrigin == OriginManual)
            {
                return false;
            }
            // An existing origin that is not one of the three known values falls to false, so a
            // machine write never replaces it.
            return existingOrigin switch
            {
                OriginExtract => newOrigin is OriginExtract or OriginRemote,
                OriginRemote => newOrigin == OriginRemote,
                _ => false,
            };
        }

        /// <summary>界面上显示的来源说明；手填只显示「手填」，其余带置信度和来源方。</summary>
        public static string Describe(Entry e)
        {
            string who = e.Origin switch
            {
                OriginManual => "手填",
                OriginExtract => "正文抽取",
                OriginRemote => "联网补全",
                _ => "未知来源",
            };
            // Manual entries show only their label, with no confidence or provider.
            if (e.Origin == OriginManual)
            {
                return who;
            }
            // The provider is sanitised again because an Entry built by callers, or decoded
            // without the length cap, may hold longer text. For example, remote, 80, crossref
            // renders as "联网补全 · 80%（crossref）".
            string prov = SanitizeProvider(e.Provider);
            return prov.Length > 0 ? $"{who} · {e.Confidence}%（{prov}）" : $"{who} · {e.Confidence}%";
        }

        /// <summary>字段的中文标签。</summary>
        public static string Label(string field) => field switch
        {
            Doi => "DOI",
            Journal => "期刊",
            VolumePages => "卷页",
            ArxivId => "arXiv 编号",
            Year => "年份",
            _ => field,
        };

        /// <summary>一个字段的来源、置信度和来源方。</summary>
        public readonly record struct Entry(string Origin, int Confidence = ManualConfidence, string Provider = EmptyValue)
        {
            public bool IsManual => Origin == OriginManual;
            public bool IsExtract => Origin == OriginExtract;
            public bool IsRemote => Origin == OriginRemote;
        }
    }
}
