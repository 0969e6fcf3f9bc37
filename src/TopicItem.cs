/*
 * Plain data holders for topics. TopicItem is one AI-suggested topic. SavedTopicItem holds the
 * same fields plus an Id and the save time, as stored in the saved-topics file.
 */
namespace AcademicPaperAssistant;

/// <summary>AI 生成的一条选题（由 topic_selection 模板返回的 JSON 数组按属性名不区分大小写填充）</summary>
public class TopicItem
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Innovation { get; set; } = "";
    public string Difficulty { get; set; } = "";
}

/// <summary>已保存的选题（saved_topics.json 中的一项）</summary>
public class SavedTopicItem
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Innovation { get; set; } = "";
    public string Difficulty { get; set; } = "";
    public DateTime SavedTime { get; set; }
}
