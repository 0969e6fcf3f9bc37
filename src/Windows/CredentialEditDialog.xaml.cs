/*
 * Modal form for creating or editing a credential: given an existing entry it fills the boxes and
 * later writes into that same object, otherwise into a new one, and sets DialogResult true only
 * after validation passes.
 */
using System.Windows;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Windows;

public partial class CredentialEditDialog : Window
{
    public CredentialEntry Entry = new();

    public CredentialEditDialog(CredentialEntry? existing = null)
    {
        InitializeComponent();
        SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);

        if (existing != null)
        {
            Entry = existing;
            NameBox.Text = existing.Name;
            UrlBox.Text = existing.Url;
            AccountBox.Text = existing.Account;
            PasswordBox.Text = existing.Password;
            CategoryBox.Text = existing.Category;
            // When Notes is null the source file name is shown, and saving then stores it into
            // Notes.
            NotesBox.Text = existing.Notes ?? existing.SourceFile;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text) ||
            string.IsNullOrWhiteSpace(AccountBox.Text) ||
            string.IsNullOrWhiteSpace(PasswordBox.Text))
        {
            MessageBox.Show("名称、账号、密码不能为空");
            return;
        }

        Entry.Name = NameBox.Text.Trim();
        Entry.Url = UrlBox.Text.Trim();
        Entry.Account = AccountBox.Text.Trim();
        // Trimming applies to the password too, so leading or trailing spaces are dropped.
        Entry.Password = PasswordBox.Text.Trim();
        Entry.Category = CategoryBox.Text.Trim();
        Entry.Notes = NotesBox.Text.Trim();

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
