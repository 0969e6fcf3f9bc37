namespace AcademicPaperAssistant.Services.Features.Ocr;

/// <summary>OCR 识别服务（OcrService 实现，AppServiceProvider 单例注册）。</summary>
public interface IOcrService
{
    bool IsInitialized { get; }
    Task<string> RecognizeImageAsync(string imagePath, CancellationToken ct = default);
    Task<string> RecognizeImageBytesAsync(byte[] imageBytes, CancellationToken ct = default);
    Task<List<OcrTextBlock>> RecognizeStructuredAsync(string imagePath, CancellationToken ct = default);
    Task<string> EnrichMessageWithOcrAsync(string message, CancellationToken ct = default);
}
