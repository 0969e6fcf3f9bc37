// Stand-in for SmartComponents.LocalEmbeddings (not served by any registry here).
// No ONNX model can be loaded, so LocalEmbedder computes a deterministic text embedding itself:
// hashed word unigrams and character 1..3-grams, L2-normalised, so similar texts get similar vectors.
namespace SmartComponents.LocalEmbeddings;

public readonly struct EmbeddingF32
{
    public EmbeddingF32(float[] values) => Values = values;

    public ReadOnlyMemory<float> Values { get; }
}

public sealed class LocalEmbedder
{
    public const int Dimensions = 384;

    private readonly bool _caseSensitive;

    public LocalEmbedder(string modelName, bool caseSensitive = false)
    {
        ModelName = modelName;
        _caseSensitive = caseSensitive;
    }

    public string ModelName { get; }

    public EmbeddingF32 Embed(string inputText, int maximumTokens = 512)
    {
        var text = _caseSensitive ? inputText ?? "" : (inputText ?? "").ToLowerInvariant();
        var vector = new float[Dimensions];
        var tokens = 0;

        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (++tokens > maximumTokens) break;
            Add(vector, "w:" + word, 1f);
        }

        var chars = text.Where(c => !char.IsWhiteSpace(c)).Take(maximumTokens * 4).ToArray();
        for (var n = 1; n <= 3; n++)
            for (var i = 0; i + n <= chars.Length; i++)
                Add(vector, "c:" + new string(chars, i, n), n / 2f);

        var norm = MathF.Sqrt(vector.Sum(v => v * v));
        if (norm > 0)
            for (var i = 0; i < vector.Length; i++) vector[i] /= norm;
        return new EmbeddingF32(vector);
    }

    private static void Add(float[] vector, string feature, float weight)
    {
        // FNV-1a: stable across runs and processes, unlike string.GetHashCode.
        var hash = 2166136261u;
        foreach (var c in feature) hash = (hash ^ c) * 16777619u;
        vector[hash % Dimensions] += (hash & 0x80000000u) == 0 ? weight : -weight;
    }
}
