using System.Text.Json;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>会话事件流条目（PlanDesign §4.11）。</summary>
public sealed record TurnEvent(
    long Seq,
    string SessionId,
    int Turn,
    int Step,
    string Type,
    JsonElement Payload,
    DateTimeOffset Time);
