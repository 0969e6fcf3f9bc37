/*
 * Fetches the public template list and single templates from the backend without login. Every
 * failure becomes an empty list or null after an info-level log. A template's layout arrives as
 * JSON text in template_data and is passed to SpecificationParseService, which builds the
 * FormatTemplateExport.
 */
using System.Text.Json;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 公开模板库服务：从统一后端拉取用户排版描述模板。
/// </summary>
public static class FormatTemplateService
{
    /// <summary>
    /// 模板列表项（id/名称/分类/描述）。
    /// </summary>
    public class TemplateListItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// 拉取模板库列表（公开接口，无需登录）。失败时返回空列表。
    /// </summary>
    public static async Task<List<TemplateListItem>> GetTemplateListAsync()
    {
        try
        {
            // Items bind case-insensitively to TemplateListItem. A null data field gives an empty
            // list, and a code other than 1 throws into the catch.
            var resp = await BackendApiClient.GetAsync<List<TemplateListItem>>("format_template/list", requireAuth: false);
            return resp ?? new List<TemplateListItem>();
        }
        catch (Exception ex)
        {
            await LoggerService.LogAsync("template_list_error", $"获取模板列表失败: {ex.Message}", LogLevel.Info);
            return new List<TemplateListItem>();
        }
    }

    /// <summary>
    /// 按模板 id 拉取详情，把 template_data（JSON 文本）反序列化为可应用的排版结构（FormatTemplateExport）。
    /// 数据缺失或失败时返回 null。
    /// </summary>
    public static async Task<FormatTemplateExport?> GetTemplateAsync(int id)
    {
        try
        {
            // The id goes straight into the query string; for example, id 7 requests
            // "format_template/get?id=7".
            var raw = await BackendApiClient.GetRawAsync($"format_template/get?id={id}", requireAuth: false);
            if (raw == null) return null;

            // GetProperty throws when template_data is absent, and GetString throws for a
            // non-string value; the catch turns both into null.
            var templateData = raw.Value.GetProperty("template_data").GetString();
            // A JSON null or empty string also returns null here, before any parsing.
            if (string.IsNullOrEmpty(templateData))
                return null;

            return SpecificationParseService.DeserializeTemplateFromJson(templateData);
        }
        catch (Exception ex)
        {
            await LoggerService.LogAsync("template_get_error", $"获取模板详情失败 (id={id}): {ex.Message}", LogLevel.Info);
            return null;
        }
    }
}
