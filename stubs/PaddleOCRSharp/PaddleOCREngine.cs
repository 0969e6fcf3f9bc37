// Stand-in for the PaddleOCRSharp package's engine, handing the work on to RapidOcrNet.
using System.Drawing.Imaging;
using RapidOcrNet;
using SkiaSharp;

namespace PaddleOCRSharp;

/// <summary>
/// Recognizes text in a <see cref="System.Drawing.Bitmap"/> with RapidOcrNet's bundled PP-OCRv5
/// models (detector, angle classifier, Latin recognizer). Not safe for concurrent calls.
/// </summary>
public class PaddleOCREngine
{
    private readonly RapidOcr _ocr = new();

    /// <summary>Loads the models from models/v5 under the app's base directory; throws if they are missing.</summary>
    public PaddleOCREngine()
    {
        var set = RapidOcrModelSet.PPOCRv5Latin;
        // The package's paths are relative to the working directory; anchor them to the app.
        var baseDir = AppContext.BaseDirectory;
        _ocr.InitModels(set with
        {
            DetModelPath = Path.Combine(baseDir, set.DetModelPath),
            ClsModelPath = Path.Combine(baseDir, set.ClsModelPath),
            RecModelPath = Path.Combine(baseDir, set.RecModelPath),
            KeysPath = Path.Combine(baseDir, set.KeysPath),
        });
    }

    /// <summary>Recognizes the text of <paramref name="image"/>, one block per detected line.</summary>
    public PaddleOcrResult DetectText(System.Drawing.Bitmap image)
    {
        ArgumentNullException.ThrowIfNull(image);

        // System.Drawing and SkiaSharp share no pixel type, so the image goes over as PNG.
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        png.Position = 0;
        using var skBitmap = SKBitmap.Decode(png)
            ?? throw new InvalidOperationException("The image could not be decoded.");

        var raw = _ocr.Detect(skBitmap, RapidOcrOptions.Default);

        var result = new PaddleOcrResult { Text = raw.StrRes ?? "" };
        foreach (var block in raw.TextBlocks ?? [])
        {
            result.TextBlocks.Add(new PaddleTextBlock
            {
                Text = block.Text ?? "",
                // The mean character confidence of the line, or the detector's box score without one.
                Score = block.CharScores is { Length: > 0 } scores ? scores.Average() : block.BoxScore,
                BoxPoints = (block.BoxPoints ?? []).Select(p => new PaddlePoint { X = p.X, Y = p.Y }).ToList(),
            });
        }
        return result;
    }
}
