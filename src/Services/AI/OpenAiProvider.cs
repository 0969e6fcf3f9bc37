/*
 * Exposes one ProviderConfig as an IAiProvider. Name, models and capability answers come from the
 * config, and all three send methods pass straight through to a single ChatCompletionsHandler that
 * the constructor creates and Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// 通用 OpenAI 兼容客户端（IAiProvider）。
    /// 只做传输（ChatCompletionsHandler）+ 能力声明。
    /// </summary>
    public class OpenAiProvider : IAiProvider
    {
        /// <summary>
        /// Held by reference, so the expression-bodied properties reflect later changes to the
        /// config, while SupportedModels is fixed at construction.
        /// </summary>
        private readonly ProviderConfig _cfg;
        private readonly ChatCompletionsHandler _handler;

        public string Name => string.IsNullOrWhiteSpace(_cfg.DisplayName) ? _cfg.Id : _cfg.DisplayName;
        public IReadOnlyList<string> SupportedModels { get; }
        public bool SupportVision => _cfg.SupportsVision;
        public int MaxContextTokens => _cfg.MaxContextTokens;

        public OpenAiProvider(ProviderConfig cfg)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _handler = new ChatCompletionsHandler(cfg, cfg.BuildModelResolver(), 600);
            // Copies AvailableModels when it is non-empty; otherwise it holds just the selected
            // model, or nothing when that is blank.
            SupportedModels = cfg.AvailableModels.Count > 0
                ? new List<string>(cfg.AvailableModels)
                : (string.IsNullOrWhiteSpace(cfg.SelectedModel) ? Array.Empty<string>() : new[] { cfg.SelectedModel });
        }

        /// <summary>
        /// Unknown capability names return false. long_context requires at least 128000, so 131072
        /// qualifies and 32768 does not.
        /// </summary>
        public bool SupportsCapability(string capability) => capability switch
        {
            "tool_call" => _cfg.SupportsToolCall,
            "vision" => _cfg.SupportsVision,
            "extended_thinking" => _cfg.SupportsThinking,
            "long_context" => _cfg.MaxContextTokens >= 128000,
            _ => false,
        };

        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
            => _handler.SendAsync(request, ct);

        public Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
            => _handler.SendStreamingAsync(request, onChunk, ct);

        public Task<AiResponse> SendStreamingWithReasoningAsync(AiRequest request, Action<string> onContentChunk,
            Action<string> onReasoningChunk, CancellationToken ct = default)
            => _handler.SendStreamingWithReasoningAsync(request, onContentChunk, onReasoningChunk, ct);

        /// <summary>
        /// The null-conditional makes a second call, or a call after a failed construction,
        /// harmless.
        /// </summary>
        public void Dispose() => _handler?.Dispose();
    }
}
