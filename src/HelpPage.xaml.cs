/*
 * Code-behind for a help page whose buttons only navigate. The back button hands the page to
 * WindowManager.GoBack, and each other button calls WindowManager.OpenToolWindow with a fixed tool
 * key and a second string. The handlers keep no state and share nothing but these static calls, so
 * a new button needs only a new handler with its own key.
 */
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public partial class HelpPage : UserControl
    {
        public HelpPage()
        {
            InitializeComponent();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // GoBack receives this page itself, not its window.
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private void GoToTopicSelection_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // The key and second string are passed as written; most buttons pass an empty second
            // string, while the knowledge base, literature review and defense simulation buttons
            // pass a non-empty text.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("TopicSelection", "");
        }

        private void GoToMarkdownExport_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("MarkdownExport", "");
        }

        private void GoToDiagramGeneration_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("DiagramGeneration", "");
        }

        private void GoToLocalChartGeneration_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("LocalChartGeneration", "");
        }

        private void GoToCitationSearch_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // CitationSearch here and CitationVerify further down are separate keys.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("CitationSearch", "");
        }

        private void GoToAiHumanizer_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("AiHumanizer", "");
        }

        private void GoToPaperReview_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("PaperReview", "");
        }

        private void GoToCitationVerify_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("CitationVerify", "");
        }

        private void GoToAcademicReview_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // The key here is AcademicPaperReview, distinct from the PaperReview key that
            // GoToPaperReview passes.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("AcademicPaperReview", "");
        }

        private void GoToWordTranslation_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("WordTranslation", "");
        }

        private void GoToWordFormat_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("WordFormat", "");
        }

        private void GoToMathFormula_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("MathFormula", "");
        }

        private void GoToTableConverter_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("TableConverter", "");
        }

        private void GoToFormulaOptimize_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // Passes exactly the same arguments as GoToMathFormula.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("MathFormula", "");
        }

        private void GoToKnowledgeBase_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // One of three handlers that pass a non-empty second string along with the key.
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("KnowledgeBase", "知识库");
        }

        private void GoToLiteratureReview_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("LiteratureReview", "文献综述");
        }

        private void GoToDefenseSimulation_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("DefenseSimulation", "答辩模拟");
        }
    }
}
