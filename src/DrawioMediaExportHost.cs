using System;
using System.Runtime.InteropServices;

namespace AcademicPaperAssistant;

/// <summary>
/// WebView2 中 COM 暴露：drawio 推来的图片经 Base64 交回壳子保存。
/// 使用 <see cref="ClassInterfaceType.AutoDispatch"/>，在 JS 侧通过 chrome.webview.hostObjects 调用。
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDispatch)]
public class DrawioMediaExportHost
{
    public Action<string, string>? OnExport;
    public Action? OnModified;
    public Action<string>? OnXmlReceived;

    /// <summary>
    /// Called from JS through hostObjects; format and Base64 go to OnExport undecoded, and are
    /// dropped while no handler is set.
    /// </summary>
    public void ReceiveExport(string format, string base64)
    {
        OnExport?.Invoke(format, base64);
    }

    public void ReceiveCurrentXml(string xml)
    {
        OnXmlReceived?.Invoke(xml);
    }
    
    public void NotifyModified()
    {
        OnModified?.Invoke();
    }
}
