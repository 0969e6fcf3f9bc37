/*
 * Turns text into embedding vectors and stores and compares them. A vector comes from a lazily
 * loaded local embedder, or from an OpenAI-compatible remote endpoint when the active custom
 * provider has an embedding model configured. GetEmbeddingAsync chooses between the two on every
 * call through ConfiguredRemoteEmbeddingModel. The remote path counts consecutive HTTP failures in
 * a static counter, which IsDisabled reports. Vectors can be stored as raw float32 bytes and
 * compared with CosineSimilarity, or packed into int8 codes (a 4-byte scale header, then one sbyte
 * per dimension) that ApproxCosine and ReadQuantAmax read back.
 */
using SmartComponents.LocalEmbeddings;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 向量生成服务 — 混合检索基础设施
/// 
/// 支持两种模式：
/// 1. 本地 ONNX（bge-small-zh-v1.5）— 默认
/// 2. 远程 OpenAI 兼容 API（如果用户配置了嵌入模型）
/// 
/// 向量以二进制 blob（float32 数组）序列化。
/// </summary>
public static class EmbeddingService
{
    /// <summary>
    /// Raised on each non-success HTTP status from the remote endpoint and reset to 0 on the next
    /// success; local embedding never touches it.
    /// </summary>
    private static int _consecutiveFailures = 0;
    private const int MaxFailures = 3;

    /// <summary>
    /// Built once under _localLock by the LocalEmbedder getter; the null check outside the lock
    /// skips locking after the first load.
    /// </summary>
    private static LocalEmbedder? _localEmbedder;
    private static readonly object _localLock = new();

    /// <summary>
    /// 本地 ONNX 模型名
    /// </summary>
    public const string LocalModelName = "bge-small-zh-v1.5";

    /// <summary>
    /// int8 编码头部字节数（存放 float32 缩放系数）
    /// </summary>
    public const int QuantHeaderBytes = 4;

    /// <summary>
    /// 延迟初始化本地嵌入模型（首次调用时加载）
    /// </summary>
    public static LocalEmbedder LocalEmbedder
    {
        get
        {
            if (_localEmbedder == null)
            {
                lock (_localLock)
                {
                    if (_localEmbedder == null)
                    {
                        _localEmbedder = new LocalEmbedder(LocalModelName, false);
                    }
                }
            }
            return _localEmbedder;
        }
    }

    /// <summary>
    /// Becomes true after three remote calls in a row return a non-success status, and false again
    /// after one succeeds.
    /// </summary>
    public static bool IsDisabled => _consecutiveFailures >= MaxFailures;

    public static string GetModelName()
    {
        // Returns the remote model name when one is configured, otherwise the local model name.
        return ConfiguredRemoteEmbeddingModel() ?? LocalModelName;
    }

    private static string? ConfiguredRemoteEmbeddingModel()
    {
        try
        {
            var settings = AcademicPaperAssistant.Models.ApiSettings.Load();
            if (!settings.IsCustomMode)
                return null;

            var provider = settings.GetActiveCustomProvider();
            if (provider == null ||
                provider.Protocol != AcademicPaperAssistant.Models.ApiProtocolType.OpenAiChat ||
                string.IsNullOrWhiteSpace(provider.BaseUrl))
                return null;

            // The environment variable overrides the provider's EmbeddingModel, and a
            // whitespace-only value counts as unset.
            var configured = Environment.GetEnvironmentVariable("AP_EMBEDDING_MODEL")?.Trim();
            if (string.IsNullOrWhiteSpace(configured))
                configured = provider.EmbeddingModel?.Trim();

            return string.IsNullOrWhiteSpace(configured) ? null : configured;
        }
        catch
        {
            // Any failure while reading settings falls back to local embedding instead of
            // throwing.
            return null;
        }
    }

    // === 公共嵌入 API ===

    /// <summary>
    /// 获取单段文本的向量。自动选择嵌入模式：
    /// - 自定义 OpenAI 兼容服务商且配置了嵌入模型（AP_EMBEDDING_MODEL 环境变量或服务商设置）→ 远程 API
    /// - 否则 → 本地 ONNX 模型（bge-small-zh-v1.5）
    /// </summary>
    public static async Task<float[]?> GetEmbeddingAsync(string text, CancellationToken ct = default)
    {
        // Settings are reloaded on every call, so a settings change takes effect on the next
        // embedding.
        var model = ConfiguredRemoteEmbeddingModel();
        if (model == null)
        {
            // 默认：本地 ONNX
            return EmbedLocal(text);
        }

        // 远程 API（显式指定模型）
        return await GetRemoteEmbeddingAsync(text, model, ct);
    }

    // === 本地 ONNX 嵌入 ===

    /// <summary>
    /// 使用本地 ONNX 模型生成嵌入。返回 float[] 或 null。
    /// </summary>
    public static float[]? EmbedLocal(string text)
    {
        try
        {
            // Any exception from loading or running the local model is swallowed, and the caller
            // gets null.
            var result = LocalEmbedder.Embed(text, 512);
            return result.Values.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // === 远程 API 嵌入 ===

    private static async Task<float[]?> GetRemoteEmbeddingAsync(string text, string model, CancellationToken ct)
    {
        // Repeats the provider checks on freshly loaded settings, so this returns null if the
        // provider stopped qualifying after the model was chosen.
        var settings = AcademicPaperAssistant.Models.ApiSettings.Load();
        if (!settings.IsCustomMode) return null;

        var provider = settings.GetActiveCustomProvider();
        if (provider != null &&
            provider.Protocol == AcademicPaperAssistant.Models.ApiProtocolType.OpenAiChat &&
            !string.IsNullOrWhiteSpace(provider.BaseUrl))
        {
            return await CallCustomOpenAiEmbeddingAsync(text, provider.BaseUrl, provider.ApiKey, model, ct);
        }

        return null;
    }

    private static async Task<float[]?> CallCustomOpenAiEmbeddingAsync(string text, string baseUrl, string apiKey, string modelName, CancellationToken ct)
    {
        var effectiveModel = !string.IsNullOrWhiteSpace(modelName) ? modelName : "nomic-embed-text";
        var normalized = baseUrl.TrimEnd('/');
        var endpoint = normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? normalized + "/embeddings"
            : normalized + "/v1/embeddings";

        // Requesting "float" gives a JSON number array, which the GetSingle loop below needs.
        var payload = JsonSerializer.Serialize(new { model = effectiveModel, input = text, encoding_format = "float" });
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };

        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.Add("Authorization", $"Bearer {apiKey.Trim()}");

        var response = await HttpClientManager.SendAsync(request);
        // The body is read before the status check so that the exception text can include up to
        // 300 characters of it.
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _consecutiveFailures++;
            throw new Exception($"Embedding 失败 ({response.StatusCode}): {(string.IsNullOrWhiteSpace(raw) ? "(空)" : raw[..Math.Min(raw.Length, 300)])}");
        }
        _consecutiveFailures = 0;

        // Only the first item of "data" is read; a missing property throws from GetProperty and
        // reaches the caller without changing the failure counter.
        using var doc = JsonDocument.Parse(raw);
        var embeddingElem = doc.RootElement
            .GetProperty("data")[0]
            .GetProperty("embedding");

        var result = new float[embeddingElem.GetArrayLength()];
        int i = 0;
        foreach (var elem in embeddingElem.EnumerateArray())
            result[i++] = elem.GetSingle();

        return result;
    }

    // === 序列化工具 ===

    public static byte[] SerializeEmbedding(float[] vec)
    {
        // Copies the floats in host byte order, 4 bytes each, so a 512-dimension vector takes 2048
        // bytes.
        var bytes = new byte[vec.Length * sizeof(float)];
        Buffer.BlockCopy(vec, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    public static float[] DeserializeEmbedding(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0) return [];
        // Expects a length that is a multiple of 4, as SerializeEmbedding produces.
        var vec = new float[bytes.Length / sizeof(float)];
        Buffer.BlockCopy(bytes, 0, vec, 0, bytes.Length);
        return vec;
    }

    public static float CosineSimilarity(float[] a, float[] b)
    {
        // Empty or mismatched vectors score 0 instead of throwing.
        if (a.Length == 0 || b.Length == 0 || a.Length != b.Length) return 0;
        float dot = 0, normA = 0, normB = 0;
        int dim = a.Length;
        for (int i = 0; i < dim; i++)
        {
            dot += a[i] * b[i];
            normA += a[i] * a[i];
            normB += b[i] * b[i];
        }
        // Example: a=[1,0] and b=[1,1] give dot 1, normA 1 and normB 2, so the result is 1/√2 ≈
        // 0.707.
        return (normA < 1e-10f || normB < 1e-10f) ? 0f : dot / (MathF.Sqrt(normA) * MathF.Sqrt(normB));
    }

    // === INT8 量化 — 对称 per-vector 量化 ===
    //
    // 布局：
    //   offset 0..3   : scale（float32），= max(|v_i|) / ||v||
    //   offset 4..N-1 : sbyte[dim]，s_i = round(v_i / max(|v_i|) * 127) ∈ [-127, 127]
    //
    // 近似余弦：ApproxCosine = (Σ s_a·s_b) * (scale_a · scale_b / (127·127))，
    //   纯整数点积 + 两个常数。量化有误差，需要精确分数时用 CosineSimilarity(float[], float[])。

    /// <summary>
    /// float[] → int8 量化编码。
    /// 编码前 4 字节存 scale = amax / ||v||（float），其余 dim 字节是 sbyte
    /// 量化结果（s_i 取值 [-127, 127]，不使用 -128，保证区域对称）。
    /// 空输入、含 NaN/Inf 或全 0 向量返回 null。
    /// </summary>
    public static byte[]? QuantizeToInt8(float[] vec)
    {
        // Example: [3,-4] has sumSq 25, norm 5, amax 4 and scale 0.8; its bytes are 95 (round
        // 95.25) and -127, stored as 129.
        if (vec == null || vec.Length == 0) return null;

        // 校验数值稳定性 + amax 预扫描
        double sumSq = 0.0;
        float amax = 0f;
        for (int i = 0; i < vec.Length; i++)
        {
            float v = vec[i];
            // NaN / Inf
            if (!float.IsFinite(v)) return null;
            // The sum of squares is kept in double to reduce float rounding on long vectors.
            sumSq += (double)v * v;
            float a = MathF.Abs(v);
            if (a > amax) amax = a;
        }
        // 全 0 向量 → 返回 null
        if (sumSq < 1e-20 || amax < 1e-12) return null;

        var norm = Math.Sqrt(sumSq);
        float scale = (float)(amax / norm); // = amax / ||v||

        // 分配：4 byte header + dim byte payload
        var code = new byte[4 + vec.Length];
        // 头部存 scale，调用方读 code[0:4]，v_i / ||v|| ≈ s_i * scale / 127。
        Buffer.BlockCopy(new[] { scale }, 0, code, 0, 4);

        for (int i = 0; i < vec.Length; i++)
        {
            // 对称量化：到 -127..127 区间，不使用 -128
            int q = (int)Math.Round((double)vec[i] / amax * 127.0);
            // Since |v_i| ≤ amax, q already lies in [-127,127]; the clamps only guard the
            // rounding. Math.Round rounds midpoints to the even number.
            if (q > 127) q = 127;
            if (q < -127) q = -127;
            // The unchecked cast stores q as two's complement, and ApproxCosine reads it back
            // through (sbyte).
            code[4 + i] = unchecked((byte)(sbyte)q);
        }
        return code;
    }

    /// <summary>
    /// int8 编码对之间的近似余弦。
    /// 纯整数点积 + 两个常数乘法。
    /// cos_approx = (Σ (s_a_i * s_b_i)) * (scale_a * scale_b) / (127 * 127)
    /// </summary>
    public static float ApproxCosine(byte[] a, byte[] b)
    {
        if (a == null || b == null) return 0f;
        // Codes of different dimensions, or codes with only a header, score 0.
        if (a.Length != b.Length || a.Length <= 4) return 0f;

        // Example: the [3,-4] code compared with itself gives dot 95²+127² = 25154, and
        // 25154·0.8·0.8/16129 ≈ 0.998 against an exact 1.
        int dim = a.Length - 4;
        float amaxA = ReadQuantAmax(a);
        float amaxB = ReadQuantAmax(b);
        // These values are the amax/||v|| header written by QuantizeToInt8, which is always
        // positive; zero means ReadQuantAmax rejected the code.
        if (amaxA <= 0f || amaxB <= 0f) return 0f;

        // 手工展开整数点积（4-unrolled）
        long dot = 0;
        int k = 0;
        // Takes four dimensions per pass; the loop below finishes the rest, so dim 10 uses k=0 and
        // k=4 here, then 8 and 9 there.
        for (; k + 3 < dim; k += 4)
        {
            dot += (long)((sbyte)a[4 + k])     * (long)((sbyte)b[4 + k]);
            dot += (long)((sbyte)a[4 + k + 1]) * (long)((sbyte)b[4 + k + 1]);
            dot += (long)((sbyte)a[4 + k + 2]) * (long)((sbyte)b[4 + k + 2]);
            dot += (long)((sbyte)a[4 + k + 3]) * (long)((sbyte)b[4 + k + 3]);
        }
        for (; k < dim; k++)
            dot += (long)((sbyte)a[4 + k]) * (long)((sbyte)b[4 + k]);

        // 对称量化的标准反量化：scaleA * scaleB / (127 * 127)
        var approx = (float)((double)dot * amaxA * amaxB / (127.0 * 127.0));

        // 数值稳定
        if (approx >  1f) return  1f;
        // Quantization error can push the product slightly past ±1, so the result is clamped to
        // [-1,1].
        if (approx < -1f) return -1f;
        return approx;
    }

    /// <summary>
    /// 读编码里的缩放系数头。如果 code == null 或长度不足，返回 0f。
    ///
    /// 返回值用途见 <see cref="ApproxCosine"/>。
    /// </summary>
    public static float ReadQuantAmax(byte[]? code)
    {
        // Returns 0 for null or header-only codes, and ApproxCosine treats 0 as no score.
        if (code == null || code.Length <= 4) return 0f;
        var tmp = new byte[4];
        Buffer.BlockCopy(code, 0, tmp, 0, 4);
        // Reads the float in host byte order, the same order QuantizeToInt8 used to write it.
        return BitConverter.ToSingle(tmp, 0);
    }

    /// <summary>
    /// 编码字节数：dim + 4（scale header）。
    /// 调用方可用它来预估总存储量。
    /// </summary>
    public static int QuantCodeBytes(int dims) => dims > 0 ? dims + 4 : 0;
}
