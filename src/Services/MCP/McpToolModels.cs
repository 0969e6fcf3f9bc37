namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// 算力计费方式：按 Token 计费或按次固定计费
    /// </summary>
    public enum PointsRuleType
    {
        ByToken,
        Fixed
    }

    /// <summary>
    /// 工具计费规则（McpConstants.ToolPointsRules）
    /// </summary>
    public class PointsRule
    {
        public PointsRuleType Type { get; set; }
    }

    /// <summary>
    /// 工具说明（McpConstants.ToolDescriptions）
    /// </summary>
    public class ToolDescription
    {
        public string Name { get; set; } = "";

        public string Description { get; set; } = "";

        public string Category { get; set; } = "";
    }

    /// <summary>
    /// 工具参数定义（McpConstants.ToolParameterSchemas）
    /// </summary>
    public class ToolParameterSchema
    {
        public string Name { get; set; } = "";

        /// <summary>JSON Schema 类型名：string / number / integer / boolean / array / object</summary>
        public string Type { get; set; } = "string";

        public string Description { get; set; } = "";

        public bool Required { get; set; }
    }
}
