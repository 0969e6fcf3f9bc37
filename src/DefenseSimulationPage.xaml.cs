/*
 * Code-behind for a WPF page whose handlers return through WindowManager.GoBack, optionally
 * showing the home window first, and copy a prompt card's text to the clipboard with a short
 * highlight.
 */
using System.Windows.Controls;

namespace AcademicPaperAssistant;

public partial class DefenseSimulationPage : UserControl
{
    public DefenseSimulationPage()
    {
        InitializeComponent();
    }

    private void BackToHome_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Services.WindowManager.GoBack(this);
    }

    private void GoToAgent_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Opens the home window first, then leaves this page exactly as the back button does.
        Services.WindowManager.ShowHomeWindow();
        Services.WindowManager.GoBack(this);
    }

    private void CopyPrompt_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks from anything other than a Border do nothing.
        if (sender is System.Windows.Controls.Border border)
        {
            // The prompt text is the second child of the border's panel
            if (border.Child is System.Windows.Controls.StackPanel panel && panel.Children.Count >= 2)
            {
                if (panel.Children[1] is System.Windows.Controls.TextBlock tb)
                {
                    System.Windows.Clipboard.SetText(tb.Text);
                    // Brief visual feedback
                    var original = border.Background;
                    border.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(232, 245, 233));
                    // The continuation after the 600 ms delay does not run on the UI thread, so
                    // the saved brush is restored through the Dispatcher.
                    System.Threading.Tasks.Task.Delay(600).ContinueWith(_ =>
                    {
                        return Dispatcher.Invoke(() => border.Background = original);
                    });
                }
            }
        }
    }
}
