namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// 本地 MCP 工具执行器：ToolRegistry 按工具名登记，CallAsync 时调用
/// </summary>
public interface IToolExecutor
{
    Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters);
}

/// <summary>
/// 工具调用结果：Message 给模型/用户读，Data 为结构化结果（可为空）
/// </summary>
public class ToolCallResult
{
    public bool Success { get; set; }

    public string Message { get; set; } = "";

    public object? Data { get; set; }
}
