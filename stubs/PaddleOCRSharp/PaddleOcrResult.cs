// Stand-in for the PaddleOCRSharp package's result types, filled from RapidOcrNet's result.
namespace PaddleOCRSharp;

/// <summary>The text of a whole image and its lines.</summary>
public class PaddleOcrResult
{
    /// <summary>All recognized text, one line per block.</summary>
    public string Text { get; set; } = "";

    public List<PaddleTextBlock> TextBlocks { get; set; } = [];
}

/// <summary>One detected line of text.</summary>
public class PaddleTextBlock
{
    public string Text { get; set; } = "";

    /// <summary>Recognition confidence, from 0 to 1.</summary>
    public float Score { get; set; }

    /// <summary>The corners of the line's box, in image pixels.</summary>
    public List<PaddlePoint> BoxPoints { get; set; } = [];
}

/// <summary>A point in image pixels.</summary>
public class PaddlePoint
{
    public int X { get; set; }
    public int Y { get; set; }
}
