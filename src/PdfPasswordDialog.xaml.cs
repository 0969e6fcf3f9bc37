/*
 * Decides whether a PDF can be opened before parsing, and asks the user for a password only when
 * neither the file's own state nor a cached password unlocks it. TryUnlock drives this flow and
 * shows the dialog modally. The dialog itself only reports the typed password and whether OK was
 * chosen.
 */
using System;
using System.IO;
using System.Windows;
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 解析 PDF 时若遇密码保护但未登记密码则弹出：用户输入后再试，密码存于内存缓存。
    /// </summary>
    public partial class PdfPasswordDialog : Window
    {
        public string Password { get; private set; } = "";

        public PdfPasswordDialog(string fileName)
        {
            InitializeComponent();
            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
            FileNameText.Text = fileName;
            Loaded += (_, _) => PwdBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Password is set before DialogResult, which closes the modal dialog, so the value is
            // ready when ShowDialog returns.
            Password = PwdBox.Password;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// 若是受密码保护的 PDF 则登记密码（缓存或询问用户），已解锁/非 PDF 直接返回 true。
        /// 调用方应在 OpenFileDialog 后、任何 PDF 解析前先调用。
        /// </summary>
        public static bool TryUnlock(string path)
        {
            try
            {
                // An empty path, a missing file or a file that is not a PDF returns true, so the
                // later open or parse reports its own error.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return true;
                if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!PdfTextExtractor.RequiresPassword(path)) return true;

                var cached = PdfPasswordStore.Get(path);
                // A cached password that still works skips the prompt.
                if (!string.IsNullOrEmpty(cached) && PdfTextExtractor.TryPassword(path, cached))
                    return true;

                var dlg = new PdfPasswordDialog(Path.GetFileName(path));
                if (dlg.ShowDialog() != true) return false;

                if (!PdfTextExtractor.TryPassword(path, dlg.Password))
                {
                    MessageBox.Show("密码错误，无法打开该 PDF。", "解析失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any failure while probing or prompting counts as not unlocked.
                return false;
            }
        }
    }
}
