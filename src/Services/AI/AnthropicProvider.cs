/*
 * Serializes property names in snake_case and exposes the Anthropic protocol as an IAiProvider.
 * The provider holds no request logic: SendAsync, SendStreamingAsync and Dispose each pass
 * straight through to the AnthropicHandler that the constructor creates from the endpoint, key and
 * optional model-name resolver.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// snake_case 命名策略
    /// </summary>
    internal class AnthropicSnakeCasePolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // Each uppercase letter after the first gets its own leading underscore, so
                // "MaxTokens" becomes "max_tokens" and "APIKey" becomes "a_p_i_key".
                if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
                sb.Append(char.ToLowerInvariant(name[i]));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Anthropic API 协议 Provider（委托给 AnthropicHandler）
    /// </summary>
    public class AnthropicProvider : IAiProvider
    {
        private readonly AnthropicHandler _handler;

        public string Name { get; }
        public IReadOnlyList<string> SupportedModels { get; }
        public bool SupportVision => true;
        public int MaxContextTokens => 200_000;

        public AnthropicProvider(string name, string apiKey, string model, string baseUrl, Func<string, string> modelResolver = null)
        {
            Name = name;

            _handler = new AnthropicHandler(baseUrl, apiKey, 300, modelResolver);
            // A null or empty model yields an empty list; otherwise the list holds exactly that
            // one model name.
            SupportedModels = string.IsNullOrEmpty(model) ? Array.Empty<string>() : new[] { model };
        }

        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            return _handler.SendAsync(request, ct);
        }

        public Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            return _handler.SendStreamingAsync(request, onChunk, ct);
        }

        public void Dispose()
        {
            // The null-conditional call guards against disposing a handler that was never
            // assigned.
            _handler?.Dispose();
        }
    }
}
