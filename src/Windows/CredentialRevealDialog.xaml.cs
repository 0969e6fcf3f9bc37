/*
 * Prompts for the master password, unlocks the credential store and shows the first entry whose
 * name or notes contain the requested text ignoring case, or the first entry when no text was
 * given. A failed match locks the store again; a success switches to the detail panel and closes
 * the window after 60 seconds.
 */
using System;
using System.Linq;
using System.Windows;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Windows;

public partial class CredentialRevealDialog : Window
{
    private readonly CredentialService _service = new();
    private readonly string _credentialName;
    private CredentialEntry? _found;

    public CredentialRevealDialog(string credentialName)
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
        _credentialName = credentialName;
        LockHint.Text = string.IsNullOrEmpty(credentialName)
            ? "搜索知识库中的凭证信息"
            : $"正在查看「{credentialName}」的密码";
        // Runs after the hint is set so a missing master password overrides it; only the password
        // box is disabled here.
        if (!_service.HasMasterPassword())
        {
            LockHint.Text = "尚未设置主密码，请先在凭证管理页面设置。";
            PwdBox.IsEnabled = false;
        }
    }

    private void PwdBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            Unlock_Click(sender, e);
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var unlocked = _service.Unlock(PwdBox.Password);
        if (!unlocked)
        {
            LockHint.Text = "❌ 主密码错误，请重试";
            return;
        }

        var all = _service.GetAll();
        _found = string.IsNullOrWhiteSpace(_credentialName)
            ? all.FirstOrDefault()
            : all.FirstOrDefault(c =>
                c.Name.Contains(_credentialName, StringComparison.OrdinalIgnoreCase) ||
                (c.Notes?.Contains(_credentialName, StringComparison.OrdinalIgnoreCase) ?? false));

        if (_found == null)
        {
            LockHint.Text = "❌ 未找到匹配的凭证「" + _credentialName + "」";
            // Only the no-match path locks again; after a successful reveal the store stays
            // unlocked.
            _service.Lock();
            return;
        }

        CredName.Text = _found.Name;
        CredAccount.Text = _found.Account;
        CredPassword.Text = _found.Password;
        // URL plus category when a URL exists, else the category alone, or empty when it is null.
        CredExtra.Text = !string.IsNullOrWhiteSpace(_found.Url)
            ? _found.Url + "  ·  " + _found.Category
            : _found.Category ?? "";

        LockPanel.Visibility = Visibility.Collapsed;
        CredPanel.Visibility = Visibility.Visible;
        CopyBtn.Visibility = Visibility.Visible;

        PwdBox.Password = "";

        // 60秒后自动关闭
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        // The timer is local, so each successful unlock starts another one, and the first to fire
        // closes the window.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_found == null) return;
        Clipboard.SetText(_found.Password);
        CopyBtn.Content = "✅ 已复制";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
