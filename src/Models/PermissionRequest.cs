namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 权限审批请求的结构化载荷。
    /// </summary>
    public class PermissionRequest
    {
        /// <summary>审批 ID，用于匹配返回结果。</summary>
        public string RequestId { get; set; } = Guid.NewGuid().ToString("N")[..8];

        /// <summary>请求审批的工具名。</summary>
        public string ToolName { get; set; } = "";

        /// <summary>实际需要的权限级别。</summary>
        public PermissionLevel RequiredLevel { get; set; }

        /// <summary>触发审批的输入内容。</summary>
        public string Input { get; set; } = "";

        /// <summary>当前生效的权限级别。</summary>
        public PermissionLevel CurrentLevel { get; set; }

        /// <summary>是否允许本会话提升权限。</summary>
        public bool AllowSessionElevation { get; set; } = true;

        /// <summary>
        /// 风险驱动审批模式：
        /// true 表示 RequiredLevel 高于配置级别——用户配置下本就不允许直接运行，
        /// UI 应显式提示完整风险与不可直接运行原因。
        /// false 表示常规"当前权限级别不足、可经审批提升"的普通审批。
        /// </summary>
        public bool RiskDrivenPrompt { get; set; }

        /// <summary>风险驱动审批命中的内容风险标记（路径覆盖 / 危险命令 / 密钥探测 / 不可信远程…）。</summary>
        public IReadOnlyList<string> Risks { get; set; } = Array.Empty<string>();

        /// <summary>命中的权限规则 ID（空=非规则驱动）。</summary>
        public string RuleId { get; set; } = "";

        /// <summary>规则来源：session / project / user / builtin（为空跳过）。</summary>
        public string RuleSource { get; set; } = "";

        /// <summary>规则命中原因/理由。</summary>
        public string RuleReason { get; set; } = "";
    }

    /// <summary>
    /// 工具内容风险结果：危险操作检测的返回载体，
    /// 可携带 Flags 报告具体命中项（路径覆盖 / 危险命令 / 密钥探测 / 不可信远程）。
    /// </summary>
    public class ToolContentRisk
    {
        /// <summary>是否触发阻断。</summary>
        public bool Blocked { get; set; }

        /// <summary>阻断原因（Blocked=true 时的文案）。</summary>
        public string? BlockReason { get; set; }

        /// <summary>风险驱动审批命中的风险标记列表（可多项叠加）。</summary>
        public List<string> Flags { get; set; } = new();
    }

    /// <summary>
    /// 权限决策的可解释详情（日志与 trace 用），回答"为什么允许/拒绝"。
    /// </summary>
    public class PermissionDecisionDetail
    {
        /// <summary>非空 = 具体阻断/否决原因。
        /// null = 通过（若有 GrantedBy 则为用户授权）。</summary>
        public string? BlockReason { get; set; }

        /// <summary>授权命中的来源标识（工具名或动作特征）；无授权时为 null。</summary>
        public string? GrantedBy { get; set; }
    }

    /// <summary>权限级别在 UI 上的展示元数据（名称/图标/CSS 类/说明），按级别查找。</summary>
    public static class PermissionDisplayMeta
    {
        /// <summary>全部权限级别列表。</summary>
        public static readonly PermissionLevel[] AllLevels = new[]
        {
            PermissionLevel.ReadOnly,
            PermissionLevel.WorkspaceWrite,
            PermissionLevel.KnowledgeWrite,
            PermissionLevel.SystemAccess,
            PermissionLevel.FullAccess
        };

        /// <summary>获取权限级别的显示名称。</summary>
        public static string GetName(PermissionLevel level) => level switch
        {
            PermissionLevel.ReadOnly => "只读",
            PermissionLevel.WorkspaceWrite => "工作区写入",
            PermissionLevel.KnowledgeWrite => "知识库写入",
            PermissionLevel.SystemAccess => "系统访问",
            PermissionLevel.FullAccess => "完全访问",
            _ => "未知"
        };

        /// <summary>获取权限级别的图标字符。</summary>
        public static string GetIcon(PermissionLevel level) => level switch
        {
            PermissionLevel.ReadOnly => "🔒",
            PermissionLevel.WorkspaceWrite => "📝",
            PermissionLevel.KnowledgeWrite => "📚",
            PermissionLevel.SystemAccess => "⚙️",
            PermissionLevel.FullAccess => "🔓",
            _ => "❓"
        };

        /// <summary>获取权限级别对应的 CSS 类名。</summary>
        public static string GetCssClass(PermissionLevel level) => level switch
        {
            PermissionLevel.ReadOnly => "perm-readonly",
            PermissionLevel.WorkspaceWrite => "perm-workspace",
            PermissionLevel.KnowledgeWrite => "perm-knowledge",
            PermissionLevel.SystemAccess => "perm-system",
            PermissionLevel.FullAccess => "perm-full",
            _ => ""
        };

        /// <summary>获取权限级别的描述。</summary>
        public static string GetDescription(PermissionLevel level) => level switch
        {
            PermissionLevel.ReadOnly => "读取工作区/知识库，网络和学术搜索",
            PermissionLevel.WorkspaceWrite => "写入工作区文件 + 记忆 + 格式转换",
            PermissionLevel.KnowledgeWrite => "写入知识库（含工作区写入权限）",
            PermissionLevel.SystemAccess => "读取系统任意文件 + 外部服务 + Agent委派",
            PermissionLevel.FullAccess => "无限制访问（含删除等危险操作）",
            _ => ""
        };
    }
}
