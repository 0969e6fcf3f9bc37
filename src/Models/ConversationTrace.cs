/*
 * Groups the per-turn traces of one conversation under an index and a user-message preview.
 */
namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 会话级整体执行轨迹：把一次对话中每轮的执行轨迹都纳入，可折叠查看。
    /// </summary>
    public class ConversationTrace
    {
        public int Index { get; set; }
        public string UserMessagePreview { get; set; } = "";
        public List<TurnTrace> Turns { get; set; } = new();
    }
}
