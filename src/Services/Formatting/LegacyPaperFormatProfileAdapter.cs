/*
 * Converts a legacy paper format specification into a FormatProfile, either from an already-parsed
 * specification object or from template JSON text. FromSpecification fills null sub-sections of
 * the specification with defaults, then copies layout, header/footer, numbering, citation, region
 * and style settings into a new profile. It also records capability flags and an evidence entry.
 * TryReadTemplateJson first checks whether the JSON is already a versioned profile and
 * deserializes it directly. Otherwise it hands the text to the legacy template parser and runs the
 * result through FromSpecification. The private helpers turn free-form legacy strings into the
 * fixed keywords and numbering templates that the profile uses.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;

namespace AcademicPaperAssistant.Services.Formatting;

public static class LegacyPaperFormatProfileAdapter
{
    /// <summary>
    /// Profile JSON is read with case-insensitive property names, and enums are read from their
    /// string names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Builds a new profile but also changes the caller's spec: each null sub-object is replaced in
    /// place with a default instance, so the caller sees those defaults after the call.
    /// </summary>
    public static FormatProfile FromSpecification(PaperFormatSpecification spec, string? sourcePath = null)
    {
        // These defaults let the profile initializer below dereference every sub-section without
        // null checks.
        ArgumentNullException.ThrowIfNull(spec);
        spec.PageLayout ??= new PageLayoutSpec();
        spec.Fonts ??= new FontSpecCollection();
        spec.Paragraphs ??= new ParagraphSpecCollection();
        spec.Structure ??= new PaperStructureSpec();
        spec.Structure.Sections ??= new List<SectionDefinition>();
        spec.Numbering ??= new NumberingSpec();
        spec.References ??= new ReferenceSpec();
        spec.HeaderFooter ??= new HeaderFooterSpec();
        spec.Sections ??= new List<SectionLayoutSpec>();

        // A blank Id or Name gets a fixed fallback, and Backend is always "docx" whatever the spec
        // says.
        var profile = new FormatProfile
        {
            Id = string.IsNullOrWhiteSpace(spec.Id) ? "legacy-format" : spec.Id,
            Name = string.IsNullOrWhiteSpace(spec.Name) ? "Legacy format template" : spec.Name,
            DocumentKind = NormalizeKind(spec.Category),
            Backend = "docx",
            Layout = new FormatLayoutProfile
            {
                PageSize = spec.PageLayout.PaperSize,
                MarginsMm = new FormatMarginsProfile
                {
                    Top = spec.PageLayout.MarginTop,
                    Bottom = spec.PageLayout.MarginBottom,
                    Left = spec.PageLayout.MarginLeft,
                    Right = spec.PageLayout.MarginRight,
                    Gutter = spec.PageLayout.GutterWidth,
                },
                HeaderDistanceMm = spec.PageLayout.HeaderDistance,
                FooterDistanceMm = spec.PageLayout.FooterDistance,
                HeaderFooter = new FormatHeaderFooterProfile
                {
                    Enabled = spec.HeaderFooter.EnableHeader,
                    FooterEnabled = !string.IsNullOrWhiteSpace(spec.HeaderFooter.PageNumberPosition) &&
                        !spec.HeaderFooter.PageNumberPosition.StartsWith("Top", StringComparison.OrdinalIgnoreCase),
                    DifferentOddEven = spec.HeaderFooter.DifferentOddEven,
                    EvenHeader = EmptyToNull(spec.HeaderFooter.EvenPageHeader),
                    OddHeader = EmptyToNull(spec.HeaderFooter.OddPageHeader),
                    BorderStyle = EmptyToNull(spec.HeaderFooter.HeaderBorderStyle),
                    PageNumberPosition = EmptyToNull(spec.HeaderFooter.PageNumberPosition),
                    PageNumberStartFrom = EmptyToNull(spec.HeaderFooter.PageNumberStartFrom),
                    FrontMatterPageNumberFormat = EmptyToNull(spec.HeaderFooter.FrontMatterPageNumberFormat),
                    BodyPageNumberFormat = EmptyToNull(spec.HeaderFooter.BodyPageNumberFormat),
                },
                Sections = spec.Sections.Select(s => new FormatSectionLayoutProfile
                {
                    Name = s.Name,
                    HeaderEnabled = s.HeaderEnabled,
                    FooterEnabled = s.FooterEnabled,
                    PageNumberFormat = EmptyToNull(s.PageNumberFormat),
                    PageNumberStart = s.PageNumberStart,
                }).ToList(),
            },
            Numbering = new FormatNumberingProfile
            {
                TocDepth = spec.Numbering.TocDepth > 0 ? spec.Numbering.TocDepth : 3,
                HeadingLevels =
                {
                    ToNumberingTemplate(spec.Numbering.ChapterNumberFormat, 1),
                    ToNumberingTemplate(spec.Numbering.SectionNumberFormat, 2),
                    ToNumberingTemplate(spec.Numbering.SubSectionNumberFormat, 3),
                    ToNumberingTemplate(spec.Numbering.Heading4NumberFormat, 4),
                    ToNumberingTemplate(spec.Numbering.Heading5NumberFormat, 5),
                },
                FigureMode = spec.Numbering.FigureNumbering,
                FigureFormat = spec.Numbering.FigureNumberFormat,
                TableMode = spec.Numbering.TableNumbering,
                TableFormat = spec.Numbering.TableNumberFormat,
                EquationMode = spec.Numbering.FormulaNumbering,
                EquationFormat = spec.Numbering.FormulaNumberFormat,
                SeparatorAfterNumber = spec.Numbering.SeparatorAfterNumber,
            },
            Citations = new FormatCitationProfile
            {
                System = IsNumericCitationStyle(spec.References.CitationStyle) ? "numeric" : "unknown",
                MarkerStyle = IsSuperscriptCitationStyle(spec.References.CitationStyle) ? "superscript" : "inline",
                Ordering = NormalizeCitationOrdering(spec.References.NumberOrdering),
                BibliographyStyle = spec.References.FormatStandard,
            },
        };

        // The source entry is added only when a path is given, and its full path is resolved
        // against the current directory; the hash stays null when no file exists at that path.
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            profile.Sources.Add(new FormatProfileSource
            {
                Path = Path.GetFullPath(sourcePath),
                Kind = "legacy-json",
                Sha256 = File.Exists(sourcePath) ? FormatPlanService.ComputeFileSha256(sourcePath) : null,
            });
        }

        // Regions are added in ascending Order; OrderBy is a stable sort, so sections with equal
        // Order keep their list order.
        foreach (var section in spec.Structure.Sections.OrderBy(s => s.Order))
        {
            profile.Regions.Add(new FormatRegionProfile
            {
                Role = ResolveRegionRole(section),
                DisplayName = section.DisplayName,
                Required = section.IsRequired,
                Order = section.Order,
                AllowMultiple = section.AllowMultiple,
                StartsNewPage = section.StartsNewPage,
                Patterns = new List<string>(section.TitlePatterns),
            });
        }

        // Only the role from each style entry is used, and the style itself comes from
        // ResolveStyle; roles that resolve to null get no style, and a repeated role overwrites
        // the earlier entry.
        foreach (var (role, _, _) in spec.GetAllStyleEntries())
        {
            var resolved = spec.ResolveStyle(role);
            if (resolved == null)
            {
                continue;
            }

            profile.Styles[role] = new FormatStyleProfile
            {
                FontCn = EmptyToNull(resolved.Font.FontName),
                FontLatin = EmptyToNull(resolved.Font.FontNameWestern),
                SizePt = resolved.Font.FontSize > 0 ? resolved.Font.FontSize : null,
                Bold = resolved.Font.Bold,
                Italic = resolved.Font.Italic,
                Alignment = EmptyToNull(resolved.Font.Alignment),
                LineSpacingType = EmptyToNull(resolved.LineSpacingType),
                LineSpacingValue = resolved.LineSpacingValue > 0 ? resolved.LineSpacingValue : null,
                SpaceBeforePt = resolved.SpacingBefore,
                SpaceAfterPt = resolved.SpacingAfter,
                FirstLineIndentChars = resolved.FirstLineIndentChars,
                PageBreakBefore = resolved.PageBreakBefore,
            };
        }

        // Styles are only reported as supported when at least one style resolved; page layout,
        // region assembly and TOC building are always reported as supported.
        profile.Capabilities["apply_styles"] = profile.Styles.Count > 0 ? "supported" : "unknown";
        profile.Capabilities["apply_page_layout"] = "supported";
        profile.Capabilities["two_column_layout"] = "unknown";
        profile.Capabilities["renumber_headings"] = profile.Numbering.HeadingLevels.Any(x => !string.IsNullOrWhiteSpace(x)) ? "supported" : "unknown";
        // Numeric citation formatting is unsupported when the system is not numeric or when
        // ordering is by author; only numeric citations in appearance order give "supported".
        profile.Capabilities["format_numeric_citations"] = profile.Citations.System != "numeric" || profile.Citations.Ordering == "author" ? "unsupported" : "supported";
        profile.Capabilities["assemble_regions"] = "supported";
        profile.Capabilities["build_toc"] = "supported";

        // A single wildcard evidence entry covers every field at full confidence, naming the
        // source path or, when no path is given, the spec Id.
        profile.Evidence.Add(new FormatEvidence
        {
            Field = "*",
            Source = sourcePath ?? spec.Id,
            Method = "legacy-paper-format-specification-adapter",
            Confidence = 1.0,
        });

        return profile;
    }

    /// <summary>
    /// Returns null for blank input, and also when neither reading path produces a specification.
    /// </summary>
    public static FormatProfile? TryReadTemplateJson(string json, string? sourcePath = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Any parse or deserialize exception inside this block sends the input to the legacy
            // reader instead of failing.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("schema", out var schemaProp) &&
                schemaProp.ValueKind == JsonValueKind.String &&
                schemaProp.GetString() == "format-profile/v1")
            {
                // This returns the deserializer's result as is, so a null here is returned
                // directly and the legacy reader is not tried.
                return JsonSerializer.Deserialize<FormatProfile>(json, Options);
            }
        }
        catch
        {
            // Fall through to the legacy template reader.
        }

        var legacy = SpecificationParseService.DeserializeTemplateFromJson(json);
        return legacy?.Specification == null ? null : FromSpecification(legacy.Specification, sourcePath);
    }

    /// <summary>
    /// Comparison is trimmed and lower-cased, so " Article " maps to "journal", and anything
    /// unlisted, including null, becomes "custom".
    /// </summary>
    private static string NormalizeKind(string? category)
    {
        return (category ?? "").Trim().ToLowerInvariant() switch
        {
            "thesis" or "degree_thesis" => "thesis",
            "journal" or "article" => "journal",
            "report" => "report",
            _ => "custom",
        };
    }

    private static string ToCamelCase(string? value)
    {
        return string.IsNullOrEmpty(value) ? value! : char.ToLowerInvariant(value[0]) + value[1..];
    }

    /// <summary>
    /// Any format already containing '{' is treated as a finished template and returned unchanged;
    /// otherwise the level decides which substring checks are made, and the first match wins.
    /// </summary>
    internal static string ToNumberingTemplate(string? format, int level)
    {
        var value = (format ?? "").Trim();
        if (value.Contains('{'))
        {
            return value;
        }

        if (level == 1)
        {
            // The chapter format names that FormatProfileLegacyWriter writes back.
            if (value == "ChineseChapter") return "第{cn}章";
            if (value == "ChineseNumber") return "{cn}、";
            // For example "第一章" contains 第, 章 and 一, so it gives "第{cn}章", while "第1章" gives
            // "第{n}章".
            if (value.Contains("第") && value.Contains("章"))
            {
                return value.Contains("一") || value.Contains("壹") ? "第{cn}章" : "第{n}章";
            }
            if (value.Contains("一") || value.Contains("壹"))
            {
                return "{cn}、";
            }
            if (value.Contains("、"))
            {
                return "{n}、";
            }
            if (value.StartsWith("(") || value.StartsWith("（"))
            {
                return "（{n}）";
            }
            return "{n}";
        }

        // The dot check comes first, so "1.1" gives "{p}.{n}" even if the value also contains
        // other markers; an empty value falls through to the same default.
        if (level == 2)
        {
            if (value.Contains('.'))
            {
                return "{p}.{n}";
            }
            if (value.Contains("①"))
            {
                return "{c}";
            }
            if (value.Contains("一") || value.Contains("壹"))
            {
                return "（{cn}）";
            }
            if (value.StartsWith("(") || value.StartsWith("（"))
            {
                return "（{n}）";
            }
            if (value.Contains("、"))
            {
                return "{n}、";
            }
            return "{p}.{n}";
        }

        if (level == 3)
        {
            // Two or more dots are needed here, so "1.1.1" matches; a value like "1.1" skips the
            // later checks and still reaches the same default.
            if (value.Count(c => c == '.') >= 2)
            {
                return "{g}.{p}.{n}";
            }
            if (value.Contains("①"))
            {
                return "{c}";
            }
            if (value.Contains("一") || value.Contains("壹"))
            {
                return "（{cn}）";
            }
            if (value.StartsWith("(") || value.StartsWith("（"))
            {
                return "（{n}）";
            }
            if (value.Contains("、"))
            {
                return "{n}、";
            }
            return "{g}.{p}.{n}";
        }

        // Level 4 has no dotted form, and its default is the bracketed "（{n}）".
        if (level == 4)
        {
            if (value.Contains("①"))
            {
                return "{c}";
            }
            if (value.Contains("一") || value.Contains("壹"))
            {
                return "（{cn}）";
            }
            if (value.Contains("、"))
            {
                return "{n}、";
            }
            return "（{n}）";
        }

        // Every level other than 1 to 4, including 5 and any zero or negative level, ends up here
        // and defaults to "{c}".
        if (value.Contains("①") || value.Contains("⑳"))
        {
            return "{c}";
        }
        if (value.Contains("一") || value.Contains("壹"))
        {
            return "（{cn}）";
        }
        return "{c}";
    }

    private static bool IsNumericCitationStyle(string? style)
    {
        return string.IsNullOrWhiteSpace(style) || !style.Contains("author", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any style containing "super" in any letter case counts as superscript; everything else,
    /// including null, is inline.
    /// </summary>
    private static bool IsSuperscriptCitationStyle(string? style)
    {
        return (style ?? "").Contains("super", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeCitationOrdering(string? ordering)
    {
        // Ordering is "author" only if the text mentions author, so null, empty or any other value
        // means appearance order.
        return (ordering ?? "").Contains("author", StringComparison.OrdinalIgnoreCase) ? "author" : "appearance";
    }

    /// <summary>
    /// Whitespace-only strings are also turned into null, so blank legacy fields read as unset in
    /// the profile.
    /// </summary>
    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The section's enum type wins unless it maps to "body" or "unknown"; only then are the
    /// display name and title patterns searched.
    /// </summary>
    private static string ResolveRegionRole(SectionDefinition section)
    {
        var roleFromType = ToCamelCase(section.Type.ToString());
        if (roleFromType is not ("body" or "unknown"))
        {
            return roleFromType;
        }

        // The display name and all title patterns are joined into one string, and a null pattern
        // list counts as empty.
        var text = section.DisplayName + " " + string.Join(" ", section.TitlePatterns ?? new List<string>());
        // The checks run in a fixed order and the first match decides, so a title containing both
        // "Abstract" and "Keywords" becomes "abstractEnglish", and the Chinese abstract check is
        // made before the English one.
        if (Regex.IsMatch(text, @"摘\s*要|中文摘要", RegexOptions.IgnoreCase))
        {
            return "abstractChinese";
        }
        if (Regex.IsMatch(text, @"Abstract", RegexOptions.IgnoreCase))
        {
            return "abstractEnglish";
        }
        if (Regex.IsMatch(text, @"关键词", RegexOptions.IgnoreCase))
        {
            return "keywordsChinese";
        }
        if (Regex.IsMatch(text, @"Key\s*words?", RegexOptions.IgnoreCase))
        {
            return "keywordsEnglish";
        }
        if (Regex.IsMatch(text, @"参考文献|References?|Bibliography", RegexOptions.IgnoreCase))
        {
            return "references";
        }
        if (Regex.IsMatch(text, @"致\s*谢|Acknowledge?ments?", RegexOptions.IgnoreCase))
        {
            return "acknowledgment";
        }
        if (Regex.IsMatch(text, @"附\s*录|Appendix", RegexOptions.IgnoreCase))
        {
            return "appendix";
        }
        if (Regex.IsMatch(text, @"目\s*录|Table\s+of\s+Contents", RegexOptions.IgnoreCase))
        {
            return "tableOfContents";
        }
        if (Regex.IsMatch(text, @"声\s*明|Declaration", RegexOptions.IgnoreCase))
        {
            return "declaration";
        }

        // With no keyword match, the original "body" or "unknown" role is kept.
        return roleFromType;
    }
}
