namespace AcademicPaperAssistant.Models;

/// <summary>思考模式参数注入风格，顺序与 ThinkingStyleCombo 一致：0 chat_template_kwargs，1 thinking 字段，2 不发送。</summary>
public enum ThinkingParamStyle
{
    ChatTemplateKwargs,
    ThinkingField,
    None
}
