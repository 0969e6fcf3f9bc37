/*
 * Drives a vault page that shows either a lock panel or the credential list, depending on
 * CredentialService.IsUnlocked. UpdateLockUI is the one place where the panels switch:
 * construction, unlock or first-time setup, manual locking and the idle timer all end by calling
 * it. When the vault is unlocked, UpdateLockUI reloads the list and starts a five-minute timer
 * that locks the service again. The page keeps its own set of entry IDs whose passwords show as
 * plain text, and reapplies it to the reloaded entries on every refresh so each toggle survives
 * searches and edits. OnLeaving lets the host lock the service and stop the timer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Windows;

namespace AcademicPaperAssistant.Pages;

/// <summary>凭证管理（账号/密码金库）。支持设置主密码、解锁后明文查看与复制。</summary>
public partial class CredentialManagerPage : UserControl
{
    private readonly CredentialService _service = new();
    /// <summary>
    /// Set by StartIdleTimer and cleared to null by StopIdleTimer; each start creates a new
    /// instance.
    /// </summary>
    private DispatcherTimer? _idleTimer;
    private readonly HashSet<long> _visiblePasswordIds = new(); // C4b：当前明文显示的凭证 ID

    public CredentialManagerPage()
    {
        InitializeComponent();
        UpdateLockUI();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

    private void UpdateLockUI()
    {
        if (_service.IsUnlocked)
        {
            LockPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Visible;
            RefreshList();
            StartIdleTimer();
        }
        else
        {
            LockPanel.Visibility = Visibility.Visible;
            ContentPanel.Visibility = Visibility.Collapsed;
            // Whether a master password exists also decides, in Unlock_Click, whether the typed
            // text becomes a new password or is checked as an unlock attempt.
            LockMsg.Text = _service.HasMasterPassword() ? "请输入主密码解锁" : "首次使用，请设置主密码（用于加密凭证数据）";
            // Clearing the box keeps a previously typed password from staying in place after
            // locking.
            MasterPasswordBox.Password = "";
            MasterPasswordBox.Focus();
        }
    }

    private void MasterPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the same way as the unlock button.
        if (e.Key == Key.Enter) Unlock_Click(sender, e);
    }

    private void Unlock_Click(object sender, RoutedEventArgs e)
    {
        var pwd = MasterPasswordBox.Password;
        // Blank or whitespace-only input is ignored without any message.
        if (string.IsNullOrWhiteSpace(pwd)) return;
        // With no master password yet, the input becomes the master password if it has at least
        // six characters. Otherwise it must pass Unlock, and a wrong password leaves the lock
        // panel showing an error.
        if (!_service.HasMasterPassword())
        {
            if (pwd.Length < 6) { LockMsg.Text = "主密码至少 6 位"; return; }
            _service.SetMasterPassword(pwd);
        }
        else if (!_service.Unlock(pwd))
        {
            LockMsg.Text = "主密码错误";
            return;
        }
        // Re-reads IsUnlocked instead of assuming success, so the panels follow the service's
        // actual state.
        UpdateLockUI();
    }

    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        _service.Lock();
        // Because the visible IDs are forgotten, the next unlock shows every password hidden.
        _visiblePasswordIds.Clear();
        StopIdleTimer();
        UpdateLockUI();
    }

    private void RefreshList(string? search = null)
    {
        // Does nothing while locked, so GetAll is only called on an unlocked service.
        if (!_service.IsUnlocked) return;
        // Any exception while loading leaves the previous ItemsSource and its flags in place.
        try
        {
            var list = _service.GetAll(search);
            // The visibility flags are reapplied from the ID set because the entries are reloaded
            // on every refresh; an ID that no longer exists simply matches nothing.
            foreach (var item in list)
                item.IsPasswordVisible = _visiblePasswordIds.Contains(item.Id);
            CredentialList.ItemsSource = list;
        }
        catch
        {
            // 解密失败（多半是主密码已变）：保持当前显示，不崩溃
        }
    }

    /// <summary>
    /// Every text change reloads the list and filters it through the service.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RefreshList(SearchBox.Text);

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A null entry opens the dialog for a new credential.
        var dialog = new CredentialEditDialog(null);
        if (dialog.ShowDialog() == true)
        {
            _service.Add(dialog.Entry);
            RefreshList(SearchBox.Text);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CredentialEntry entry)
        {
            // The dialog edits a copy, so cancelling leaves the entry bound in the list untouched;
            // the update is keyed by the original Id.
            var clone = new CredentialEntry
            {
                Id = entry.Id, Name = entry.Name, Url = entry.Url, Account = entry.Account,
                Password = entry.Password, Category = entry.Category, Notes = entry.Notes,
                SourceFile = entry.SourceFile
            };
            var dialog = new CredentialEditDialog(clone);
            if (dialog.ShowDialog() == true)
            {
                _service.Update(entry.Id, dialog.Entry);
                RefreshList(SearchBox.Text);
            }
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CredentialEntry entry)
        {
            // The entry is deleted only after the user answers Yes.
            if (MessageBox.Show($"删除「{entry.Name}」？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _service.Delete(entry.Id);
                RefreshList(SearchBox.Text);
            }
        }
    }

    // C4b：明文密码查看/隐藏切换（已解锁状态）
    private void ViewPassword_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is CredentialEntry entry)
        {
            // Toggles the ID and reloads, instead of flipping the item's flag directly, so the
            // choice is kept by ID across later refreshes.
            if (_visiblePasswordIds.Contains(entry.Id))
                _visiblePasswordIds.Remove(entry.Id);
            else
                _visiblePasswordIds.Add(entry.Id);
            RefreshList(SearchBox.Text);
        }
    }

    private void StartIdleTimer()
    {
        // Stops any running timer before replacing it, so two timers cannot lock on separate
        // schedules.
        _idleTimer?.Stop();
        // Fires five minutes after starting. The tick locks the service, stops and drops the
        // timer, and shows the lock panel. StartIdleTimer runs only from the unlocked branch of
        // UpdateLockUI, so the period counts from unlocking.
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _idleTimer.Tick += (_, _) =>
        {
            _service.Lock();
            StopIdleTimer();
            UpdateLockUI();
        };
        _idleTimer.Start();
    }

    private void StopIdleTimer()
    {
        _idleTimer?.Stop();
        _idleTimer = null;
    }

    /// <summary>由主窗口在离开本页时调用 —— 锁定金库并断计时器（防闲置暴露）。</summary>
    public void OnLeaving()
    {
        // Only locks the service and stops the timer; the panels keep their current visibility
        // until UpdateLockUI next runs.
        _service.Lock();
        StopIdleTimer();
    }
}

/// <summary>
/// Maps true to Visible and anything else, including null or non-bool values, to Collapsed;
/// ConvertBack returns true only for Visible.
/// </summary>
public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}

/// <summary>
/// The reverse mapping: true gives Collapsed and anything else gives Visible, so bound elements
/// show when the flag is false. ConvertBack returns true for any Visibility other than Visible.
/// </summary>
public class InvertBoolConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Visibility v && v != Visibility.Visible;
}
