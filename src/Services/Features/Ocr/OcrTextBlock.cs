namespace AcademicPaperAssistant.Services.Features.Ocr;

/// <summary>结构化 OCR 的一个文本块：文字、置信度与四角坐标。</summary>
public class OcrTextBlock
{
    /// <summary>
    /// Confidence as the OCR engine reports it, copied without scaling.
    /// </summary>
    public float Score { get; set; }

    /// <summary>文本框各顶点坐标，每项为 [x, y]。</summary>
    public double[][]? BoxPoints { get; set; }

    /// <summary>
    /// Never null: missing engine text becomes empty.
    /// </summary>
    public string Text { get; set; } = "";
}
