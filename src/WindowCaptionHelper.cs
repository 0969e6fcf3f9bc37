/*
 * Sets the native title bar colours of a WPF window through DWM attributes. ApplyDefault passes
 * the fixed CaptionColor with white text to Apply. Apply takes the window handle and sets dark
 * mode, caption, border and text colour in turn, each as a 4-byte int.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 强制改变窗口原生标题栏颜色（Windows 11 / DWM API）
    /// 原理：绕过 WPF 的标题栏样式系统，直接向 DWM 设置颜色。
    /// </summary>
    internal static class WindowCaptionHelper
    {
        // DWMWA_USE_IMMERSIVE_DARK_MODE = 20（强制深色标题栏图标/文字）
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        // DWMWA_BORDER_COLOR = 34（窗口边框色）；DWMWA_CAPTION_COLOR = 35（自定义标题栏背景色）
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;
        // DWMWA_TEXT_COLOR = 36（自定义标题栏文字色）
        private const int DWMWA_TEXT_COLOR   = 36;

        /// <summary>
        /// Apply ignores the returned HRESULT, so an attribute the system rejects simply leaves
        /// that colour as it was.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// 将 WPF Color（ARGB）转换为 COLORREF（0x00BBGGRR）
        /// </summary>
        private static int ToColorRef(System.Windows.Media.Color c)
            => (c.R) | (c.G << 8) | (c.B << 16);

        /// <summary>
        /// 对指定窗口应用原生标题栏配色。
        /// 必须在窗口 Show 之后调用（handle 需要有效）。
        /// </summary>
        public static void Apply(Window window, System.Windows.Media.Color caption, System.Windows.Media.Color text)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).Handle;
                // The handle is zero until the window has a native source; in that case nothing is
                // set.
                if (hwnd == IntPtr.Zero) return;

                // 深色模式
                int dark = 1;
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, 4);

                // 标题栏背景色
                int captionColor = ToColorRef(caption);
                // E.g. #6B5CE7 converts to 0x00E75C6B, the byte order COLORREF expects; the alpha
                // channel is dropped.
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, 4);

                // 标题栏边框色（与背景一致，消除边线）
                int borderColor = ToColorRef(caption);
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref borderColor, 4);

                // 标题文字颜色
                int textColor = ToColorRef(text);
                // The size argument 4 is sizeof(int), matching the ref int payload of every call
                // here.
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, 4);
            }
            catch { } // 不支持的系统静默忽略
        }

        // ── 预置配色方案 ──────────────────────────
        // 紫色主色（#6B5CE7）
        public static readonly System.Windows.Media.Color CaptionColor
            = System.Windows.Media.Color.FromRgb(0x6B, 0x5C, 0xE7);

        /// <summary>
        /// Uses CaptionColor for both caption and border, with white title text.
        /// </summary>
        public static void ApplyDefault(Window window)
        {
            Apply(window, CaptionColor, System.Windows.Media.Colors.White);
        }
    }
}
