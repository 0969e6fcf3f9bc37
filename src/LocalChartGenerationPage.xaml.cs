/*
 * A mostly static page of chart-generation prompts. Its buttons navigate through WindowManager,
 * and clicking a prompt card copies the card's text to the clipboard with a brief green flash.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class LocalChartGenerationPage : UserControl
    {
        public LocalChartGenerationPage()
        {
            InitializeComponent();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        private void GoToAgent_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.ShowHomeWindow();
            WindowManager.GoBack(this);
        }

        /// <summary>
        /// Expects each card to be a Border holding a StackPanel whose second child is a TextBlock
        /// with the prompt; any other layout does nothing.
        /// </summary>
        private void CopyPrompt_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Child is StackPanel sp &&
                sp.Children.Count >= 2 && sp.Children[1] is TextBlock tb)
            {
                Clipboard.SetText(tb.Text);
                var original = border.Background;
                border.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233));
                // The continuation runs off the UI thread, so Dispatcher.Invoke is used to restore
                // the saved brush after 600 ms.
                Task.Delay(600).ContinueWith(_ => Dispatcher.Invoke(() => border.Background = original));
            }
        }
    }
}
