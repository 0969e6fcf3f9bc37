using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// MCP 常量定义
    /// </summary>
    public static class McpConstants
    {
        /// <summary>
        /// 默认服务器端口
        /// </summary>
        public const int DefaultPort = 8765;

        /// <summary>
        /// 本地服务器地址前缀
        /// </summary>
        public const string ServerPrefix = "http://127.0.0.1";

        /// <summary>
        /// 图表生成服务地址
        /// </summary>
        public const string DiagramServiceUrl = "http://203.0.113.10:6002";

        /// <summary>
        /// 算力计费规则 - 基于工具名称
        /// </summary>
        public static readonly Dictionary<string, PointsRule> ToolPointsRules = new()
        {
            // 按 Token 计费的工具
            { "ai_topic_selection", new PointsRule { Type = PointsRuleType.ByToken } },
            { "diagram_generation", new PointsRule { Type = PointsRuleType.ByToken } },
            { "ai_humanizer", new PointsRule { Type = PointsRuleType.ByToken } },
            { "paper_review", new PointsRule { Type = PointsRuleType.ByToken } },
            { "academic_review", new PointsRule { Type = PointsRuleType.ByToken } },
            { "plagiarism_check", new PointsRule { Type = PointsRuleType.ByToken } },
            { "word_translation", new PointsRule { Type = PointsRuleType.ByToken } },
            { "citation_intelligent", new PointsRule { Type = PointsRuleType.ByToken } },
            { "defense_simulation", new PointsRule { Type = PointsRuleType.ByToken } },
            { "literature_review", new PointsRule { Type = PointsRuleType.ByToken } },
            
            // 转换类工具
            { "markdown_to_word", new PointsRule { Type = PointsRuleType.Fixed} },
            
            // 格式排版类工具
            { "format_template_generate", new PointsRule { Type = PointsRuleType.ByToken } },
            { "word_format", new PointsRule { Type = PointsRuleType.Fixed } },
            
            // 公式与表格工具
            { "math_formula", new PointsRule { Type = PointsRuleType.Fixed } },
            { "table_convert", new PointsRule { Type = PointsRuleType.Fixed } },
            
            // 引用管理工具
            { "citation_search", new PointsRule { Type = PointsRuleType.Fixed } },
            { "citation_format", new PointsRule { Type = PointsRuleType.Fixed } },

            // 交互控制工具
            { "ask_user", new PointsRule { Type = PointsRuleType.Fixed } },

            // 记忆工具
            { "save_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "recall_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "list_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "delete_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "restore_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "export_memory", new PointsRule { Type = PointsRuleType.Fixed } },
            { "purge_memory", new PointsRule { Type = PointsRuleType.Fixed } },
        };

        /// <summary>
        /// 工具描述映射
        /// </summary>
        public static readonly Dictionary<string, ToolDescription> ToolDescriptions = new()
        {
            {
                "ai_topic_selection", new ToolDescription
                {
                    Name = "AI智能选题",
                    Description = "基于研究方向推荐合适的论文选题，并提供选题分析报告",
                    Category = "论文写作"
                }
            },
            {
                "diagram_generation", new ToolDescription
                {
                    Name = "图表生成",
                    Description = "用自然语言描述生成流程图/架构图/UML/思维导图（Mermaid格式），自动渲染PNG预览。如需可编辑的draw.io图，可用display_diagram手动构建",
                    Category = "图表与可视化"
                }
            },
            {
                "ai_humanizer", new ToolDescription
                {
                    Name = "文本去AI化",
                    Description = "检测并降低文本AI味，改写为更接近人类写作风格",
                    Category = "文档处理"
                }
            },
            {
                "markdown_to_word", new ToolDescription
                {
                    Name = "Markdown转Word",
                    Description = "将Markdown文件(.md)转换为Word文档(.docx)。传入inputPath（.md文件路径）即可在同目录生成同名.docx。用户请求查看/预览/打开Word文档时，若仅有.md源文件，应直接调用此工具转换，无需先读取.md内容。",
                    Category = "格式转换"
                }
            },
            {
                "markdown_to_pptx", new ToolDescription
                {
                    Name = "Markdown转PPT",
                    Description = "将Markdown文件(.md)转换为PowerPoint演示文稿(.pptx)。传入inputPath即可在同目录生成同名.pptx。自动将##标题转为幻灯片、表格转为PPT表格、图片嵌入幻灯片。支持theme参数切换配色（6种预设+自定义JSON），支持templatePath基于模板填充。用户要求生成PPT/幻灯片/演示文稿时，传入已有的.md文件路径即可。",
                    Category = "格式转换"
                }
            },
            {
                "markdown_to_xlsx", new ToolDescription
                {
                    Name = "Markdown转Excel",
                    Description = "将Markdown(.md)转换为Excel(.xlsx)。##标题→工作表，表格→数据区域。单元格以=开头自动识别公式。支持theme切换配色。传入inputPath（.md文件路径）即可在同目录生成同名.xlsx，无需先fs_read读取.md内容。",
                    Category = "格式转换"
                }
            },
            {
                "xlsx_edit", new ToolDescription
                {
                    Name = "Excel编辑",
                    Description = "编辑现有Excel文件(.xlsx)。支持get_structure/set_cell/set_formula/add_sheet/delete_sheet/csv_to_sheet/find_replace等操作。",
                    Category = "格式转换"
                }
            },
            {
                "pptx_edit", new ToolDescription
                {
                    Name = "PPT编辑",
                    Description = "编辑现有PowerPoint文件(.pptx)。先调list_operations查看所有可用操作。get_structure查看幻灯片结构→根据结构信息执行具体操作（replace_text、delete_slide、add_slide、replace_image等）。",
                    Category = "格式转换"
                }
            },
            {
                "paper_review", new ToolDescription
                {
                    Name = "毕业论文评审",
                    Description = "以指导老师视角，根据稿件类型（初稿/修改稿/终稿）采用不同评审标准：初稿关注框架格式，修改稿关注论证质量，终稿关注语言细节",
                    Category = "论文评审"
                }
            },
            {
                "academic_review", new ToolDescription
                {
                    Name = "学术论文评审",
                    Description = "以同行评审专家视角进行全面评审，生成结构化评审报告",
                    Category = "论文评审"
                }
            },
            {
                "plagiarism_check", new ToolDescription
                {
                    Name = "论文查重",
                    Description = "三层查重检测：内部段落自检（TF-IDF+余弦相似度）+ 外部学术数据库检索 + AI语义综合判定。支持快速模式（仅内部检测）和全面模式（含外部检索）",
                    Category = "论文评审"
                }
            },
            {
                "word_translation", new ToolDescription
                {
                    Name = "Word文档翻译",
                    Description = "导入Word文档，DeepSeek AI翻译全文，保持原文格式",
                    Category = "文档处理"
                }
            },
            {
                "format_template_generate", new ToolDescription
                {
                    Name = "AI生成排版模板",
                    Description = "旧版模板生成兼容入口：从学校/期刊说明文档生成 PaperFormatSpecification JSON。新任务优先用 format_template_inspect 生成 FormatProfile，再经 format_plan_create/format_execute 编排；该旧入口不解析 DOCX 样板的全部样式/区域语义。参数：sourcePath（旧版支持的说明文档路径），outputPath（模板输出路径，可选）",
                    Category = "文档处理"
                }
            },
            {
                "word_format", new ToolDescription
                {
                    Name = "Word文档自动排版",
                    Description = "旧版兼容入口：按 PaperFormatSpecification JSON 调用 Word 自动排版。新排版任务优先使用 format_template_inspect → format_plan_create → format_plan_validate → format_execute；无模板时不得默认套用学位论文规范。参数：sourcePath（待排版.docx），templatePath（旧版 JSON 模板，可选；不传仍仅兼容旧学位论文默认值），outputPath（可选）",
                    Category = "文档处理"
                }
            },
            {
                "batch_numbering", new ToolDescription
                {
                    Name = "批量重新编号",
                    Description = "独立工具（不与排版联动）：按五级编号模板对 Word 文档 Heading1~5 标题批量重排编号，一步完成——自动清理原标题旧编号，播放（一）（1）等历史前缀，并自动跳过摘要/英文摘要/关键词/参考文献/致谢/目录/附录。用法：直接传 templates 五级模板数组即可，无需先读文档分析。模板占位符：{n}阿拉伯数字、{cn}中文数字、{p}父级序号、{g}祖父级序号，未使用级别可为空。示例：templates=[\"{cn}、\",\"（{cn}）\",\"{n}、\",\"（{n}）\"]（效果：一、/（一）/1、/（1））；或 templates=[\"第{n}章\",\"{p}.{n}\",\"{g}.{p}.{n}\"]。也可传 templatePath（模板JSON决定规则）。排版默认不动标题编号，仅本工具按需重排。输出另存 _numbered.docx。参数：sourcePath（必填 .docx）、templates（五级模板数组，推荐）、templatePath（可选）、outputPath（可选）",
                    Category = "文档处理"
                }
            },
            {
                "math_formula", new ToolDescription
                {
                    Name = "数学公式转换",
                    Description = "粘贴LaTeX/MathML公式，即时预览，一键复制为Word可粘贴格式",
                    Category = "格式转换"
                }
            },
            {
                "table_convert", new ToolDescription
                {
                    Name = "表格转换",
                    Description = "粘贴Markdown表格，转换为带样式的Word表格",
                    Category = "格式转换"
                }
            },
            {
                "citation_search", new ToolDescription
                {
                    Name = "引用多源聚合检索",
                    Description = "同步检索多个学术数据源，自动生成多种引用格式",
                    Category = "引用管理"
                }
            },
            {
                "citation_intelligent", new ToolDescription
                {
                    Name = "引用验真",
                    Description = "导入论文引用列表，多源检索验真引用真实性，识别编造或篡改的参考文献",
                    Category = "引用管理"
                }
            },
            {
                "citation_verify", new ToolDescription
                {
                    Name = "引用验真",
                    Description = "导入论文引用列表，多源检索验真引用真实性，识别编造或篡改的参考文献（citation_intelligent 的别名）",
                    Category = "引用管理"
                }
            },
            {
                "citation_format", new ToolDescription
                {
                    Name = "引用格式化",
                    Description = "检测Word文档或纯文本中的引用标注，按设置重新编号、统一格式、压缩连续引用",
                    Category = "引用管理"
                }
            },
            {
                "defense_simulation", new ToolDescription
                {
                    Name = "答辩模拟",
                    Description = "基于论文内容AI生成答辩问题集，包含基础概念、研究方法、批判思维三类问题及参考回答，支持模拟答辩评价",
                    Category = "论文评审"
                }
            },
            {
                "literature_review", new ToolDescription
                {
                    Name = "文献综述生成",
                    Description = "根据研究方向与关键词AI生成文献综述（提纲或全文），支持自定义引用数量和结构偏好",
                    Category = "论文写作"
                }
            },
            {
                "check_environment", new ToolDescription
                {
                    Name = "环境检查",
                    Description = "检查 Python/Node 运行时、图表服务、MCP 进程、已安装技能等。缺少运行时时返回安装引导",
                    Category = "系统"
                }
            },
            {
                "open_feature_page", new ToolDescription
                {
                    Name = "打开功能页面",
                    Description = "仅在用户明确说「打开X页面」时调用。可用页面：图表生成、数据图表生成、技能管理、我的选题、个人知识库、API设置、引用验真。其他功能请用对应的 tool_xxx 在对话内直接执行",
                    Category = "系统导航"
                }
            },
            {
                "mcp_service_add", new ToolDescription
                {
                    Name = "添加 MCP 服务",
                    Description = "添加第三方 MCP 服务配置。stdio 模式需 command + args，远程模式需 url。Agent 应主动帮用户填写正确参数",
                    Category = "系统"
                }
            },
            {
                "mcp_service_remove", new ToolDescription
                {
                    Name = "删除 MCP 服务",
                    Description = "删除已配置的第三方 MCP 服务",
                    Category = "系统"
                }
            },
            {
                "mcp_service_list", new ToolDescription
                {
                    Name = "列出 MCP 服务",
                    Description = "列出所有已配置的第三方 MCP 服务及其运行状态",
                    Category = "系统"
                }
            },
            {
                "ask_user", new ToolDescription
                {
                    Name = "向用户提问",
                    Description = "向用户提问获取决策或确认，暂停Agent等待回答。用于指令模糊、关键信息缺失、多种方案可选、不可逆操作确认、用户偏好相关等场景。必须给出推荐选项和默认值，禁止自行猜测。",
                    Category = "系统"
                }
            },
            {
                "save_memory", new ToolDescription
                {
                    Name = "保存记忆",
                    Description = "保存结构化长期记忆。同 key 就地修订；与既有内容高度近似但换了 key 的会被标记为「被取代」。type=fact/preference/feedback/soul/profile/skill/lesson，scope=global/project/session/procedural。",
                    Category = "记忆"
                }
            },
            {
                "recall_memory", new ToolDescription
                {
                    Name = "检索记忆",
                    Description = "按关键词检索语义+程序记忆，支持 tags/scope/dateFrom/dateTo 硬过滤。返回内容中的 [[key]] 标注了关联记忆。",
                    Category = "记忆"
                }
            },
            {
                "list_memory", new ToolDescription
                {
                    Name = "列出记忆",
                    Description = "列出记忆。可按 type、tags 过滤，archived=1 查看已退场条目。",
                    Category = "记忆"
                }
            },
            {
                "delete_memory", new ToolDescription
                {
                    Name = "删除记忆",
                    Description = "删除记忆。支持精确 key、key 模糊匹配、内容关键词匹配。",
                    Category = "记忆"
                }
            },
            {
                "restore_memory", new ToolDescription
                {
                    Name = "恢复记忆",
                    Description = "恢复一条已退场（容量淘汰或被取代）的记忆；取代它的那条会自动让位。",
                    Category = "记忆"
                }
            },
            {
                "export_memory", new ToolDescription
                {
                    Name = "导出记忆",
                    Description = "按 type/scope/tags/project/dateFrom/dateTo 导出记忆为可回灌 JSON（不含向量）。传 outputPath 写文件，否则直接返回 JSON。",
                    Category = "记忆"
                }
            },
            {
                "purge_memory", new ToolDescription
                {
                    Name = "永久删除记忆",
                    Description = "按筛选条件永久删除记忆。默认只预览命中数与样例，必须显式 confirm=1 才执行；不可恢复，但会留下 purged 审计。",
                    Category = "记忆"
                }
            },
        };

        /// <summary>
        /// 工具参数定义
        /// </summary>
        public static readonly Dictionary<string, List<ToolParameterSchema>> ToolParameterSchemas = new()
        {
            {
                "ai_topic_selection",
                new List<ToolParameterSchema>
                {
                    new() { Name = "researchField", Type = "string", Required = true, Description = "研究方向" },
                    new() { Name = "keywords", Type = "string", Required = false, Description = "关键词（可选）" },
                    new() { Name = "degree", Type = "string", Required = false, Description = "学位层次（如：本科、硕士、博士）" }
                }
            },
            {
                "diagram_generation",
                new List<ToolParameterSchema>
                {
                    new() { Name = "description", Type = "string", Required = true, Description = "图表描述，用自然语言写。例：'五层架构：用户层(微信公众号/Web/API)→交互层(对话管理/意图识别/上下文)→核心引擎(LLM推理/工具调度/记忆/知识检索)→工具层(文献/文件/图表/文档)→存储层(工作区/知识库/记忆库)'。只需描述模块和层级，引擎自动生成布局" },
                    new() { Name = "type", Type = "string", Required = false, Description = "图表类型：auto/flowchart/architecture/uml/mindmap，默认 auto" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选）" }
                }
            },
            {
                "ai_humanizer",
                new List<ToolParameterSchema>
                {
                    new() { Name = "text", Type = "string", Required = true, Description = "需要去AI化的文本内容或文件路径（传文件路径时自动读取）" },
                    new() { Name = "intensity", Type = "string", Required = false, Description = "改写强度：light/medium/strong，默认 medium" },
                    new() { Name = "style", Type = "string", Required = false, Description = "写作风格：academic/colloquial，默认 academic" }
                }
            },
            {
                "markdown_to_word",
                new List<ToolParameterSchema>
                {
                    new() { Name = "inputPath", Type = "string", Required = false, Description = "输入 .md 文件路径（推荐，工具会自动在同目录生成同名 .docx）" },
                    new() { Name = "markdown", Type = "string", Required = false, Description = "Markdown 内容或文件路径（备选，优先使用 inputPath）" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出 Word 文件路径（可选，不传则自动推导）" },
                    new() { Name = "title", Type = "string", Required = false, Description = "文档标题（可选）" }
                }
            },
            {
                "markdown_to_pptx",
                new List<ToolParameterSchema>
                {
                    new() { Name = "inputPath", Type = "string", Required = true, Description = "输入 .md 文件路径（工具会自动在同目录生成同名 .pptx）" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出 .pptx 文件路径（可选，不传则自动推导）" },
                    new() { Name = "theme", Type = "string", Required = false, Description = "预设主题名：深蓝商务(默认)/浅色学术/科技蓝/政府汇报/清新绿/极简白。也可传自定义JSON。与style互斥，theme优先级更高" },
                    new() { Name = "style", Type = "string", Required = false, Description = "风格描述(自然语言): 深色/浅色/白色, 暖调/冷调/中性/鲜艳, 简洁/适中/密集, 无衬线/衬线。例如'浅色暖调简洁风格'" },
                    new() { Name = "templatePath", Type = "string", Required = false, Description = "模板 .pptx 文件路径（基于模板填充内容，保留模板样式）。使用前先调 pptx_edit get_structure 了解模板占位符和页类型，据此调整MD结构" },
                    new() { Name = "layout", Type = "string", Required = false, Description = "布局：default/two-column/image-left/image-right/three-column/grid" },
                    new() { Name = "transition", Type = "string", Required = false, Description = "翻页过渡：none/fade/push/wipe/cover/uncover" }
                }
            },
            {
                "markdown_to_xlsx",
                new List<ToolParameterSchema>
                {
                    new() { Name = "inputPath", Type = "string", Required = true, Description = "输入 .md 文件路径" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出 .xlsx 路径" },
                    new() { Name = "theme", Type = "string", Required = false, Description = "预设主题：深蓝商务/浅色学术/科技蓝/政府汇报/清新绿，或自定义JSON" }
                }
            },
            {
                "xlsx_edit",
                new List<ToolParameterSchema>
                {
                    new() { Name = "filepath", Type = "string", Required = true, Description = ".xlsx 文件路径" },
                    new() { Name = "operation", Type = "string", Required = true, Description = "操作名: get_structure(列出sheet/行列)|get_sheet(读数据)|set_cell/set_cells/set_formula/set_column_width|add_sheet/delete_sheet/rename_sheet/add_row/csv_to_sheet/find_replace|list_operations" },
                    new() { Name = "params_json", Type = "string", Required = false, Description = "JSON 参数(各操作所需参数不同，先调 list_operations 查看)" }
                }
            },
            {
                "pptx_edit",
                new List<ToolParameterSchema>
                {
                    new() { Name = "filepath", Type = "string", Required = true, Description = ".pptx 文件路径" },
                    new() { Name = "operation", Type = "string", Required = true, Description = "操作名: get_structure(含占位符类型+页类型)|get_slide|replace_text|replace_text_all|delete_slide|add_slide|reorder_slide|replace_image|apply_theme|add_textbox|list_operations" },
                    new() { Name = "params_json", Type = "string", Required = false, Description = "JSON 参数(各操作所需参数不同，先调 list_operations 查看)" }
                }
            },
            {
                "paper_review",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径（传文件路径时自动读取）" },
                    new() { Name = "draftType", Type = "string", Required = false, Description = "稿件类型：初稿（框架格式）/修改稿（论证质量）/终稿（语言细节），默认 初稿" },
                    new() { Name = "teacherName", Type = "string", Required = false, Description = "指导老师姓名（可选，用于评审口吻）" }
                }
            },
            {
                "academic_review",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径（传文件路径时自动读取）" },
                    new() { Name = "paperType", Type = "string", Required = false, Description = "论文类型：期刊/会议/学位，默认 期刊" },
                    new() { Name = "mode", Type = "string", Required = false, Description = "评审模式：reviewer/researcher，默认 reviewer" }
                }
            },
            {
                "plagiarism_check",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径（传文件路径时自动读取）" },
                    new() { Name = "mode", Type = "string", Required = false, Description = "查重模式：quick（仅内部自检）/ full（含外部学术数据库检索+AI判定），默认 full" }
                }
            },
            {
                "word_translation",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "需要翻译的文本或 Word 文件路径" },
                    new() { Name = "sourceLang", Type = "string", Required = false, Description = "源语言，默认 中文" },
                    new() { Name = "targetLang", Type = "string", Required = false, Description = "目标语言，默认 英文" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选）" }
                }
            },
            {
                "format_template_generate",
                new List<ToolParameterSchema>
                {
                    new() { Name = "sourcePath", Type = "string", Required = true, Description = "格式说明文档路径（.docx/.doc），如学校的学位论文撰写规范" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "模板输出路径（可选，默认在源文件旁生成 _format_template.json）" }
                }
            },
            {
                "word_format",
                new List<ToolParameterSchema>
                {
                    new() { Name = "templatePath", Type = "string", Required = false, Description = "模板文件路径（由 format_template_generate 生成的 .json 文件）" },
                    new() { Name = "sourcePath", Type = "string", Required = true, Description = "源 Word 文件路径（待排版的 .docx）" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选，默认在源文件名后加 _formatted）" }
                }
            },
            {
                "batch_numbering",
                new List<ToolParameterSchema>
                {
                    new() { Name = "sourcePath", Type = "string", Required = true, Description = "源 Word 文件路径（待重新编号的 .docx，标题需为 Heading1~5 样式）" },
                    new() { Name = "templates", Type = "array", Required = false, Description = "五级编号模板数组，如 [\"{cn}、\",\"（{cn}）\",\"{n}、\",\"（{n}）\"]（一、/（一）/1、/（1））或 [\"第{n}章\",\"{p}.{n}\",\"{g}.{p}.{n}\"]；自动清理旧编号、自动跳过摘要/参考文献等，推荐" },
                    new() { Name = "templatePath", Type = "string", Required = false, Description = "模板 JSON 路径（决定编号规则；与 templates 二选一）" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选，默认在源文件名后加 _numbered）" }
                }
            },
            {
                "math_formula",
                new List<ToolParameterSchema>
                {
                    new() { Name = "formula", Type = "string", Required = true, Description = "公式内容（LaTeX 或 MathML）" },
                    new() { Name = "inputFormat", Type = "string", Required = false, Description = "输入格式：LaTeX/MathML，默认 LaTeX" },
                    new() { Name = "outputFormat", Type = "string", Required = false, Description = "输出格式：OMML/MathML，默认 OMML" }
                }
            },
            {
                "table_convert",
                new List<ToolParameterSchema>
                {
                    new() { Name = "markdownTable", Type = "string", Required = true, Description = "Markdown 表格内容（支持 Tab/逗号/空格分隔）" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出 Word 文件路径（可选）" },
                    new() { Name = "styleIndex", Type = "number", Required = false, Description = "表格样式索引（0-20），默认 0" }
                }
            },
            {
                "citation_search",
                new List<ToolParameterSchema>
                {
                    new() { Name = "query", Type = "string", Required = true, Description = "检索关键词" },
                    new() { Name = "format", Type = "string", Required = false, Description = "引用格式：gb/apa/mla，默认 gb" },
                    new() { Name = "topK", Type = "number", Required = false, Description = "返回结果数量，默认 5" },
                    new() { Name = "sources", Type = "array", Required = false, Description = "指定数据源（可选，如 OpenAlex,arXiv,CrossRef 等）" }
                }
            },
            {
                "citation_intelligent",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径（支持 .docx/.pdf/.md/.txt，传路径时自动提取文本）" },
                    new() { Name = "format", Type = "string", Required = false, Description = "引用格式：gb/apa/mla，默认 gb" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出修正报告路径（可选）" }
                }
            },
            {
                "citation_verify",
                new List<ToolParameterSchema>
                {
                    new() { Name = "content", Type = "string", Required = true, Description = "论文内容或文件路径（支持 .docx/.pdf/.md/.txt，传路径时自动提取文本）" },
                    new() { Name = "format", Type = "string", Required = false, Description = "引用格式：gb/apa/mla，默认 gb" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出修正报告路径（可选）" }
                }
            },
            {
                "citation_format",
                new List<ToolParameterSchema>
                {
                    new() { Name = "inputPath", Type = "string", Required = true, Description = "Word文档路径（支持.docx/.txt/.md），或纯文本内容" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "输出文件路径（可选，自动生成）" },
                    new() { Name = "settings", Type = "object", Required = false, Description = "格式化设置 JSON（可选，默认使用本地保存的设置）" }
                }
            },
            {
                "defense_simulation",
                new List<ToolParameterSchema>
                {
                    new() { Name = "action", Type = "string", Required = false, Description = "操作类型：generate_questions（生成问题，默认）/ evaluate_answer（评价回答）" },
                    new() { Name = "paperContent", Type = "string", Required = true, Description = "论文全文内容或文件路径（传文件路径时自动读取）" },
                    new() { Name = "paperSummary", Type = "string", Required = false, Description = "论文摘要（评价模式需要）" },
                    new() { Name = "category", Type = "string", Required = false, Description = "问题分类（评价模式需要）" },
                    new() { Name = "question", Type = "string", Required = false, Description = "答辩问题（评价模式需要）" },
                    new() { Name = "referenceAnswer", Type = "string", Required = false, Description = "参考回答（评价模式需要）" },
                    new() { Name = "studentAnswer", Type = "string", Required = false, Description = "学生的回答（评价模式需要）" }
                }
            },
            {
                "literature_review",
                new List<ToolParameterSchema>
                {
                    new() { Name = "action", Type = "string", Required = false, Description = "操作类型：outline（生成提纲，默认）/ full_review（生成全文）" },
                    new() { Name = "researchField", Type = "string", Required = true, Description = "研究方向" },
                    new() { Name = "keywords", Type = "string", Required = false, Description = "关键词（逗号分隔）" },
                    new() { Name = "citationCount", Type = "string", Required = false, Description = "引用数量，默认 15" },
                    new() { Name = "structure", Type = "string", Required = false, Description = "结构偏好（如：按主题分类、按时间顺序），默认 按主题分类" },
                    new() { Name = "outline", Type = "string", Required = false, Description = "已确认的提纲（full_review 模式必需）" }
                }
            },
            {
                "mcp_service_add",
                new List<ToolParameterSchema>
                {
                    new() { Name = "name", Type = "string", Required = true, Description = "服务标识名（英文）" },
                    new() { Name = "command", Type = "string", Required = false, Description = "stdio 模式命令 (npx/python/node)" },
                    new() { Name = "args", Type = "array", Required = false, Description = "命令行参数数组" },
                    new() { Name = "url", Type = "string", Required = false, Description = "远程 MCP 服务 URL" },
                    new() { Name = "description", Type = "string", Required = false, Description = "服务描述" }
                }
            },
            {
                "mcp_service_remove",
                new List<ToolParameterSchema>
                {
                    new() { Name = "name", Type = "string", Required = true, Description = "要删除的服务标识名" }
                }
            },
            {
                "mcp_service_list",
                new List<ToolParameterSchema>()
            },
            {
                "check_environment",
                new List<ToolParameterSchema>()
            },
            {
                "open_feature_page",
                new List<ToolParameterSchema>
                {
                    new() { Name = "feature", Type = "string", Required = true, Description = "功能页面标识" }
                }
            },
            {
                "ask_user",
                new List<ToolParameterSchema>
                {
                    new() { Name = "question", Type = "string", Required = true, Description = "问题文本（清晰具体）" },
                    new() { Name = "type", Type = "string", Required = true, Description = "confirm/choice/text。confirm=确认取消, choice=单选, text=文本输入" },
                    new() { Name = "options", Type = "array", Required = false, Description = "choice类型时的选项列表，每个选项为字符串，推荐选项末尾加'←推荐'标记。也可传对象数组含label/description字段" },
                    new() { Name = "default_option", Type = "string", Required = false, Description = "推荐默认选项的值" },
                    new() { Name = "allow_custom", Type = "boolean", Required = false, Description = "是否允许自定义输入，默认true" },
                    new() { Name = "multi_select", Type = "boolean", Required = false, Description = "是否多选，默认false" },
                    new() { Name = "placeholder", Type = "string", Required = false, Description = "自定义/文本输入的占位提示文字" }
                }
            },
            {
                "save_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "key", Type = "string", Required = true, Description = "记忆标识（kebab-case）" },
                    new() { Name = "content", Type = "string", Required = true, Description = "记忆内容" },
                    new() { Name = "type", Type = "string", Required = false, Description = "fact/preference/feedback/soul/profile/skill/lesson" },
                    new() { Name = "scope", Type = "string", Required = false, Description = "global/project/session/procedural" },
                    new() { Name = "tags", Type = "string", Required = false, Description = "领域标签，逗号分隔" },
                    new() { Name = "importance", Type = "integer", Required = false, Description = "重要性 1-10，默认 5" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名，缺省取桌面端当前工作区" },
                    new() { Name = "session_id", Type = "string", Required = false, Description = "可选会话标识，默认 mcp" }
                }
            },
            {
                "recall_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "query", Type = "string", Required = true, Description = "检索关键词" },
                    new() { Name = "tags", Type = "string", Required = false, Description = "领域标签硬过滤，逗号分隔" },
                    new() { Name = "scope", Type = "string", Required = false, Description = "session/project/global" },
                    new() { Name = "dateFrom", Type = "string", Required = false, Description = "更新时间下界，如 2026-01-01" },
                    new() { Name = "dateTo", Type = "string", Required = false, Description = "更新时间上界，如 2026-12-31" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名，缺省取桌面端当前工作区" },
                    new() { Name = "session_id", Type = "string", Required = false, Description = "可选会话标识，默认 mcp" }
                }
            },
            {
                "list_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "type", Type = "string", Required = false, Description = "类型或层级筛选" },
                    new() { Name = "tags", Type = "string", Required = false, Description = "领域标签硬过滤，逗号分隔" },
                    new() { Name = "archived", Type = "integer", Required = false, Description = "传 1 查看已退场条目" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名，缺省取桌面端当前工作区" },
                    new() { Name = "session_id", Type = "string", Required = false, Description = "可选会话标识，默认 mcp" }
                }
            },
            {
                "delete_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "key", Type = "string", Required = true, Description = "记忆标识或内容关键词" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名，缺省取桌面端当前工作区" },
                    new() { Name = "session_id", Type = "string", Required = false, Description = "可选会话标识，默认 mcp" }
                }
            },
            {
                "restore_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "key", Type = "string", Required = true, Description = "退场记忆的 key 或内容关键词" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名，缺省取桌面端当前工作区" },
                    new() { Name = "session_id", Type = "string", Required = false, Description = "可选会话标识，默认 mcp" }
                }
            },
            {
                "export_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "type", Type = "string", Required = false, Description = "类型或层级：fact/preference/feedback/soul/episodic/procedural/profile/skill/lesson" },
                    new() { Name = "scope", Type = "string", Required = false, Description = "session/project/global" },
                    new() { Name = "tags", Type = "string", Required = false, Description = "领域标签硬过滤，逗号分隔" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名；不传表示不限项目（全局设定仍会包含）" },
                    new() { Name = "key", Type = "string", Required = false, Description = "key 关键词模糊匹配" },
                    new() { Name = "dateFrom", Type = "string", Required = false, Description = "更新时间下界，如 2026-01-01" },
                    new() { Name = "dateTo", Type = "string", Required = false, Description = "更新时间上界，如 2026-12-31" },
                    new() { Name = "includeArchived", Type = "integer", Required = false, Description = "传 1 连已退场条目一起导出" },
                    new() { Name = "limit", Type = "integer", Required = false, Description = "最多导出条数，默认 5000" },
                    new() { Name = "outputPath", Type = "string", Required = false, Description = "导出 JSON 的落盘路径；不传则直接返回 JSON" }
                }
            },
            {
                "purge_memory",
                new List<ToolParameterSchema>
                {
                    new() { Name = "type", Type = "string", Required = false, Description = "类型或层级筛选" },
                    new() { Name = "scope", Type = "string", Required = false, Description = "session/project/global" },
                    new() { Name = "tags", Type = "string", Required = false, Description = "领域标签硬过滤，逗号分隔" },
                    new() { Name = "project", Type = "string", Required = false, Description = "项目名；不传表示不限项目" },
                    new() { Name = "key", Type = "string", Required = false, Description = "key 关键词模糊匹配" },
                    new() { Name = "dateFrom", Type = "string", Required = false, Description = "更新时间下界" },
                    new() { Name = "dateTo", Type = "string", Required = false, Description = "更新时间上界" },
                    new() { Name = "includeArchived", Type = "integer", Required = false, Description = "传 1 连已退场条目一起删除" },
                    new() { Name = "limit", Type = "integer", Required = false, Description = "单次最多删除条数，默认 5000" },
                    new() { Name = "confirm", Type = "integer", Required = false, Description = "必须传 1 才真正删除；缺省只预览" }
                }
            },
        };
    }
}
