/*
 * Re-scores search hits by feeding each query–passage pair together through a cross-encoder model
 * run with ONNX Runtime. The tokenizer and inference session are loaded lazily, once per process,
 * from the first model directory that exists. When loading fails, the reason is kept and reported,
 * and the load is not attempted again. Rerank encodes every pair, runs the pairs one at a time
 * behind a one-slot gate, and maps each output logit through a sigmoid to a 0..1 score in input
 * order. Errors and cancellation come back as a failed RerankOutcome rather than an exception.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// Cross-encoder 重排服务。
///
/// 向量检索按"嵌入向量余弦相似度"排序，不是两段文本的联合语义判断。
/// 召回 top-N 后再用这里把 (query, passage) 联合送进判别式模型，
/// 取每一对的相关性分数重排。
/// </summary>
public static class RerankService
{
    public const string ModelName = "bge-reranker-base";

    /// <summary>
    /// This token budget covers the query and the passage together, and it is the default maxLength
    /// for Rerank.
    /// </summary>
    public const int PairMaxLength = 128;

    /// <summary>重排进一个推理窗口里的池深。</summary>
    public const int DefaultWindow = 16;

    /// <summary>
    /// An override replaces the directory search. Because loading happens only once, it has to be
    /// set before the first call that triggers the load.
    /// </summary>
    public static string? AssetDirOverride;

    /// <summary>
    /// The application's own Assets folder is searched before the data directory.
    /// </summary>
    private static IEnumerable<string> CandidateRoots()
    {
        yield return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "Assets", "Models", ModelName);
        yield return System.IO.Path.Combine(
            Infrastructure.DataDirConfig.BaseDirectory, "Models", ModelName);
    }

    public static string ModelDir
    {
        get
        {
            if (!string.IsNullOrEmpty(AssetDirOverride)) return AssetDirOverride;
            foreach (var c in CandidateRoots())
                if (Directory.Exists(c)) return c;
            // When neither folder exists, the first candidate is still returned, so error and
            // status text can name a concrete path.
            return CandidateRoots().First();
        }
    }

    private static readonly object _initLock = new();
    /// <summary>
    /// The gate allows only one session.Run at a time, across every thread calling Rerank.
    /// </summary>
    private static readonly SemaphoreSlim _runGate = new(1, 1);
    private static InferenceSession? _session;
    private static XlmRobertaTokenizer? _tokenizer;
    private static string? _unavailableReason;
    /// <summary>
    /// This flag is set in finally, so a load that failed is never retried, and a later change to
    /// the override has no effect in this process.
    /// </summary>
    private static bool _initialized;

    public static string? UnavailableReason
    {
        // Reading this property triggers the model load the first time.
        get { EnsureInitialized(); return _unavailableReason; }
    }

    public static bool IsAvailable
    {
        get { EnsureInitialized(); return _unavailableReason == null; }
    }

    private static void EnsureInitialized()
    {
        // Double-checked locking: the check outside the lock avoids locking once loading is done,
        // and the check inside stops two threads from both loading.
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;
            try
            {
                var dir = ModelDir;
                if (!System.IO.Directory.Exists(dir))
                {
                    _unavailableReason = $"没有找到重排模型目录（{dir}）";
                    return;
                }

                var tok = XlmRobertaTokenizer.TryLoad(dir, out var tokReason);
                if (tok == null) { _unavailableReason = tokReason ?? "分词器初始化失败"; return; }

                var modelPath = System.IO.Path.Combine(dir, "model_int8.onnx");
                if (!System.IO.File.Exists(modelPath))
                {
                    _unavailableReason = "缺少重排模型文件 model_int8.onnx";
                    return;
                }

                // The thread count is the processor count divided by 4, clamped to 2..8. For
                // example, 4 cores give 1, raised to 2. 16 cores give 4. 64 cores give 16, capped
                // at 8.
                var opts = new SessionOptions
                {
                    GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                    IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 4, 2, 8),
                    InterOpNumThreads = 1
                };
                var session = new InferenceSession(modelPath, opts);

                var inputNames = session.InputMetadata.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
                // The session is rejected unless it accepts both tensors that RunPair feeds by
                // name.
                if (!inputNames.Contains("input_ids") || !inputNames.Contains("attention_mask"))
                {
                    _unavailableReason = "重排模型的输入名与预期不符（需要 input_ids / attention_mask）";
                    session.Dispose();
                    return;
                }

                // The fields are assigned only after every check has passed, so a partly loaded
                // model is never used.
                _tokenizer = tok;
                _session = session;
            }
            catch (Exception ex)
            {
                _session?.Dispose();
                _session = null;
                _unavailableReason = "重排模型加载失败：" + ex.Message;
                LoggerService.LogError("Rerank 模型加载", ex);
            }
            finally
            {
                _initialized = true;
            }
        }
    }

    /// <summary>
    /// 联合编码 <paramref name="passages"/> 里每一段与 <paramref name="query"/>，
    /// 分别取相关性分数。返回与输入等长、顺序一致的分数数组。
    /// </summary>
    public static RerankOutcome Rerank(string query, IReadOnlyList<string> passages,
        int maxLength = PairMaxLength, CancellationToken ct = default)
    {
        // A null or empty passage list fails with 0 pairs before the model is loaded.
        if (passages == null || passages.Count == 0)
            return RerankOutcome.Fail("没有待重排的候选", 0);

        EnsureInitialized();
        // The fields are copied into locals so the rest of the method works from one consistent
        // pair of objects.
        var tok = _tokenizer;
        var sess = _session;
        if (tok == null || sess == null)
            return RerankOutcome.Fail(_unavailableReason ?? "重排模型不可用", passages.Count);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var scores = new float[passages.Count];
        // Every pair is encoded before any inference runs. A pair whose length reached maxLength
        // is counted as truncated.
        var encoded = new List<EncodedPair>(passages.Count);
        int truncated = 0, longest = 0;

        try
        {
            for (int i = 0; i < passages.Count; i++)
            {
                var enc = tok.EncodePair(query, passages[i] ?? string.Empty, maxLength);
                encoded.Add(enc);
                if (enc.Ids.Length >= maxLength) truncated++;
                longest = Math.Max(longest, enc.Ids.Length);
            }

            for (int i = 0; i < encoded.Count; i++)
            {
                // Cancellation is checked between pairs, and also while waiting on the gate. The
                // failure then reports how many pairs were encoded.
                ct.ThrowIfCancellationRequested();
                scores[i] = RunPair(sess, encoded[i], ct);
            }

            sw.Stop();
            return RerankOutcome.Ok(scores, sw.ElapsedMilliseconds, encoded.Count, truncated, longest);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            return RerankOutcome.Fail("重排已取消", encoded.Count, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            LoggerService.LogError("Rerank 推理", ex);
            return RerankOutcome.Fail("重排推理失败：" + ex.Message, encoded.Count, sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Runs the synchronous method on the thread pool. If the token is already cancelled, the task
    /// ends up cancelled instead of returning a failed outcome.
    /// </summary>
    public static Task<RerankOutcome> RerankAsync(string query, IReadOnlyList<string> passages,
        int maxLength = PairMaxLength, CancellationToken ct = default)
        => Task.Run(() => Rerank(query, passages, maxLength, ct), ct);

    /// <summary>跑一对：batch=1，把分类 logit 过 sigmoid 得相关性分数（0..1）。</summary>
    private static float RunPair(InferenceSession session, EncodedPair enc, CancellationToken ct)
    {
        // With a batch of 1, each pair gets its own [1, len] tensors, so no padding is needed.
        int len = enc.Ids.Length;
        var inputIds = new DenseTensor<long>(new long[len], new[] { 1, len });
        var mask = new DenseTensor<long>(new long[len], new[] { 1, len });
        var idsSpan = inputIds.Buffer.Span;
        var maskSpan = mask.Buffer.Span;
        for (int i = 0; i < len; i++)
        {
            idsSpan[i] = enc.Ids[i];
            maskSpan[i] = enc.AttentionMask[i];
        }

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
            NamedOnnxValue.CreateFromTensor("attention_mask", mask),
        };

        _runGate.Wait(ct);
        try
        {
            using var results = session.Run(inputs);
            var output = results.First().AsTensor<float>();
            // The score is the first logit of the single batch row.
            return Sigmoid(output[0, 0]);
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// The two branches avoid overflowing Exp for large-magnitude inputs. For example, x = 0 gives
    /// 0.5, and x = 2 gives about 0.88.
    /// </summary>
    private static float Sigmoid(float x)
    {
        if (x >= 0f)
        {
            float z = (float)Math.Exp(-x);
            return 1f / (1f + z);
        }
        else
        {
            double z = Math.Exp(x);
            return (float)(z / (1d + z));
        }
    }

    /// <summary>
    /// 模型资产是否齐全。
    /// </summary>
    public static bool AssetsPresent => MissingAssets().Count == 0;

    /// <summary>
    /// Only the presence of these three files is checked, so a passing check does not prove the
    /// model will load. A missing directory is reported as a single entry.
    /// </summary>
    private static List<string> MissingAssets()
    {
        var dir = ModelDir;
        if (!Directory.Exists(dir)) return new List<string> { $"目录 {dir}" };
        var missing = new List<string>();
        foreach (var name in new[] { "model_int8.onnx", "unigram.bin", "norm_map.bin" })
            if (!File.Exists(Path.Combine(dir, name))) missing.Add(name);
        return missing;
    }

    /// <summary>资产状态的一句话描述。</summary>
    public static string DescribeAssets()
    {
        var dir = ModelDir;
        var missing = MissingAssets();
        if (missing.Count > 0)
            return "缺少重排资产：" + string.Join("、", missing);
        // The size is shown in whole mebibytes. For example, 290,000,000 bytes is shown as 277 MB.
        var fi = new FileInfo(Path.Combine(dir, "model_int8.onnx"));
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "重排资产就绪（{0}，模型 {1:N0} MB）：开关打开后第一次检索才加载，约 1–2 秒",
            dir, fi.Length / 1048576.0);
    }

    /// <summary>
    /// Reading UnavailableReason first triggers the load, so the tokenizer read afterwards reflects
    /// the loaded state. The thread count repeats the formula used for the session.
    /// </summary>
    public static RerankStatus ReadStatus()
    {
        var dir = ModelDir;
        var unavailable = UnavailableReason;
        var tok = _tokenizer;
        return new RerankStatus(
            unavailable == null,
            unavailable,
            dir,
            File.Exists(Path.Combine(dir, "model_int8.onnx"))
                ? new FileInfo(Path.Combine(dir, "model_int8.onnx")).Length : 0,
            tok?.VocabSize ?? 0,
            tok?.NormMapSize ?? 0,
            Math.Clamp(Environment.ProcessorCount / 4, 2, 8));
    }
}

/// <summary>
/// Instances are built only through Ok and Fail. Scores is null on failure, and a failure always
/// reports zero truncated pairs and zero longest-pair length.
/// </summary>
public sealed class RerankOutcome
{
    private RerankOutcome(bool success, float[]? scores, string? error,
        long elapsedMs, int pairs, int truncatedPairs, int longestPairTokens)
    {
        Success = success;
        Scores = scores;
        Error = error;
        ElapsedMs = elapsedMs;
        Pairs = pairs;
        TruncatedPairs = truncatedPairs;
        LongestPairTokens = longestPairTokens;
    }

    public bool Success { get; }
    public float[]? Scores { get; }
    public string? Error { get; }
    public long ElapsedMs { get; }
    public int Pairs { get; }
    public int TruncatedPairs { get; }
    public int LongestPairTokens { get; }

    internal static RerankOutcome Ok(float[] scores, long elapsedMs, int pairs, int truncated, int longest)
        => new(true, scores, null, elapsedMs, pairs, truncated, longest);

    internal static RerankOutcome Fail(string error, int pairs, long elapsedMs = 0)
        => new(false, null, error, elapsedMs, pairs, 0, 0);
}
