/*
 * Code-behind for a home dashboard control whose cards and buttons send the user to feature pages
 * inside the main shell. At construction it reads a stored user token and, when one exists,
 * fetches the points balance on a background task and hands the result back to the UI thread. Each
 * click handler passes one route string to FeatureNavigationService.NavigateInShell, and many
 * first pass a FeatureKey through EnsureLogin and stop when it returns false. Most features have
 * two handlers, one for a card (mouse event) and one for a button (routed event), which share the
 * same key and route.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using AcademicPaperAssistant.Services;
using WpfApplication = System.Windows.Application; // 解决Application歧义

namespace AcademicPaperAssistant
{
    public partial class HomePage : UserControl
    {
        private PaperProject _latestProject;
        /// <summary>
        /// Holds the token read by CheckLoginStatus; a null or empty value sends the page down the
        /// logged-out branch.
        /// </summary>
        private string _userToken;

        public HomePage()
        {
            // InitializeComponent must run first so the named XAML elements exist before the
            // status check or any handler touches them.
            InitializeComponent();
            Loaded += HomePage_Loaded;
            // Runs once per instance, so the token and balance reflect the moment of construction
            // rather than each time the page is loaded.
            CheckLoginStatus();
        }

        // 检查登录状态
        private void CheckLoginStatus()
        {
            // A failure while reading the token is treated like having no token: the catch below
            // switches to the logged-out state instead of letting construction throw.
            try
            {
                _userToken = BackendApiClient.GetUserToken();

                // IsNullOrEmpty covers both a missing token and an empty string, and either one
                // leads to the logged-out branch.
                if (!string.IsNullOrEmpty(_userToken))
                {
                    UpdateLoginStatusUI(true);
                    // 异步获取积分余额
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The balance request runs on a thread-pool task that is discarded
                            // rather than awaited, so the constructor returns at once. Because
                            // nothing observes the task, this inner try/catch is the only handler
                            // for its exceptions; the outer catch never sees them.
                            var balance = await PointsService.GetBalanceAsync(false);
                            // Dispatcher.Invoke marshals the update back to the control's UI
                            // thread, since UI elements cannot be touched from a thread-pool
                            // thread; a balance with TotalPoints 120 reaches
                            // UpdatePointsDisplay(120) on the UI thread.
                            Dispatcher.Invoke(() => UpdatePointsDisplay(balance.TotalPoints));
                        }
                        catch
                        {
                            // Any failure of the request shows 0 points instead of leaving the
                            // display unset.
                            Dispatcher.Invoke(() => UpdatePointsDisplay(0));
                        }
                    });
                }
                else
                {
                    UpdateLoginStatusUI(false);
                }
            }
            catch
            {
                UpdateLoginStatusUI(false);
            }
        }

        // 更新登录状态显示
        private void UpdateLoginStatusUI(bool isLoggedIn)
        {
            if (System.Windows.Window.GetWindow(this) is MainWindow) { }
        }

        // 更新积分显示
        private void UpdatePointsDisplay(int points)
        {
            if (System.Windows.Window.GetWindow(this) is MainWindow) { }
        }

        private async void HomePage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        // 卡片点击事件
        private void MarkdownCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Markdown export has no access check, so the click navigates straight to its route.
            FeatureNavigationService.NavigateInShell("markdown_to_word");
        }


        private void ReviewCard_Click(object sender, MouseButtonEventArgs e)
        {
            // When EnsureLogin returns false the handler returns early and NavigateInShell is
            // never called, so the page stays where it is.
            if (!EnsureLogin(FeatureKey.PaperReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("paper_review");
        }

        /// <summary>
        /// Detail link for topic selection; it shares the TopicSelection key and route with
        /// GoToTopicSelection_Click.
        /// </summary>
        private void TopicDetail_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.TopicSelection))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("ai_topic_selection");
        }

        /// <summary>
        /// My topics opens without an access check, unlike topic selection above.
        /// </summary>
        private void MyTopics_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("my_topics");
        }

        private void DiagramCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Diagram generation has three entry points here (card, detail link, button), all
            // gated on the same DiagramGeneration key.
            if (!EnsureLogin(FeatureKey.DiagramGeneration))
            {
                return;
            }
            FeatureNavigationService.NavigateInShell("diagram_generation");
        }

        private void CitationSearchCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_search");
        }

        private void LiteratureReviewCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.LiteratureReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("literature_review");
        }

        private void KnowledgeBaseCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("knowledge_base");
        }

        private void HelpCard_Click(object sender, RoutedEventArgs e)
        {
            // Help goes through WindowManager instead of FeatureNavigationService, passing a page
            // name and a display title rather than a feature route string.
            WindowManager.NavigateInShell("Help", "使用帮助");
        }


        /// <summary>
        /// The boolean returned is exactly AccessControlHelper.Check(key), and every caller
        /// navigates only when it is true. For example, GoToNumberingTool_Click passes
        /// FeatureKey.BatchNumbering, and a false result leaves the page in place.
        /// </summary>
        private bool EnsureLogin(FeatureKey key)
        {
            LoginHelper.IsLoggedIn();
            return AccessControlHelper.Check(key);
        }

        private void GoToTopicSelection_Click(object sender, RoutedEventArgs e)
        {
            // Button counterpart of TopicDetail_Click; key and route match so both entry points
            // are gated alike, and changing one without the other would let them diverge.
            if (!EnsureLogin(FeatureKey.TopicSelection))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("ai_topic_selection");
        }

        private void GoToDiagramGeneration_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.DiagramGeneration))
            {
                return;
            }
            FeatureNavigationService.NavigateInShell("diagram_generation");
        }

        private void GoToAiHumanizer_Click(object sender, RoutedEventArgs e)
        {
            // The AI humanizer button and AiHumanizerCard_Click both check FeatureKey.AiHumanizer
            // before opening the same route.
            if (!EnsureLogin(FeatureKey.AiHumanizer))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("ai_humanizer");
        }

        private void GoToLiteratureReview_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.LiteratureReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("literature_review");
        }

        private void AiHumanizerCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.AiHumanizer))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("ai_humanizer");
        }

        /// <summary>
        /// Third entry to paper review, alongside ReviewCard_Click and GoToPaperReview_Click; all
        /// three gate on FeatureKey.PaperReview.
        /// </summary>
        private void ReviewDetail_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.PaperReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("paper_review");
        }

        private void GoToPaperReview_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.PaperReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("paper_review");
        }

        private void WordTranslationCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Word translation and Word format each keep a card and a button that repeat the same
            // key and route string.
            if (!EnsureLogin(FeatureKey.WordTranslation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("word_translation");
        }

        private void GoToWordTranslation_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.WordTranslation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("word_translation");
        }

        private void WordFormatCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.WordFormat))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("word_format");
        }

        private void GoToWordFormat_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.WordFormat))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("word_format");
        }

        /// <summary>
        /// The route batch_numbering_tool is not spelled the same as the key BatchNumbering, so the
        /// two are written out separately here and must be kept in step by hand.
        /// </summary>
        private void GoToNumberingTool_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.BatchNumbering))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("batch_numbering_tool");
        }

        /// <summary>
        /// Academic review is gated on its own key, separate from the PaperReview key used by paper
        /// review.
        /// </summary>
        private void AcademicReviewCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.AcademicReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("academic_review");
        }

        private void GoToAcademicReview_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.AcademicReview))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("academic_review");
        }

        private void GoToDefenseSimulation_Click(object sender, RoutedEventArgs e)
        {
            // Defense simulation is gated through its own key in both its button and card
            // handlers.
            if (!EnsureLogin(FeatureKey.DefenseSimulation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("defense_simulation");
        }

        private void DefenseSimulationCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.DefenseSimulation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("defense_simulation");
        }

        /// <summary>
        /// Like the Markdown card and button, this detail link skips any access check.
        /// </summary>
        private void MarkdownDetail_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("markdown_to_word");
        }

        private void GoToMarkdownExport_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("markdown_to_word");
        }

        private void DiagramDetail_Click(object sender, MouseButtonEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.DiagramGeneration))
            {
                return;
            }
            FeatureNavigationService.NavigateInShell("diagram_generation");
        }

        private void LocalChartDetail_Click(object sender, MouseButtonEventArgs e)
        {
            // Local chart generation uses a key distinct from DiagramGeneration, so the two can be
            // allowed or refused independently.
            if (!EnsureLogin(FeatureKey.LocalChartGeneration))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("local_chart_generation");
        }

        private void GoToLocalChartGeneration_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.LocalChartGeneration))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("local_chart_generation");
        }

        private void MathFormulaCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Math formula and table conversion routes open without any FeatureKey check.
            FeatureNavigationService.NavigateInShell("math_formula");
        }

        private void GoToMathFormula_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("math_formula");
        }

        private void TableConverterCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("table_convert");
        }

        private void GoToTableConverter_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("table_convert");
        }

        /// <summary>
        /// Citation search opens directly from both its card and this button.
        /// </summary>
        private void GoToCitationSearch_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_search");
        }

        private void CitationVerifyCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_verify");
        }

        private void GoToCitationVerify_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_verify");
        }

        private void IntelligentCitationCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Intelligent citation is the only citation feature here behind an access check;
            // search, verify and format navigate directly.
            if (!EnsureLogin(FeatureKey.IntelligentCitation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("citation_intelligent");
        }

        private void GoToIntelligentCitation_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin(FeatureKey.IntelligentCitation))
            {
                return;
            }

            FeatureNavigationService.NavigateInShell("citation_intelligent");
        }

        private void CitationFormatCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_format");
        }

        private void GoToCitationFormat_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("citation_format");
        }

        private void MyTopicsCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("my_topics");
        }

        /// <summary>
        /// MCP server and Python service pages open with no access check from either card or
        /// button.
        /// </summary>
        private void McpServerCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("mcp_server");
        }

        private void GoToMcpServer_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("mcp_server");
        }

        private void PythonServiceCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("python_service");
        }

        private void GoToPythonService_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("python_service");
        }

        private void SettingsCard_Click(object sender, MouseButtonEventArgs e)
        {
            // app_settings and api_settings are separate routes, and both open without an access
            // check.
            FeatureNavigationService.NavigateInShell("app_settings");
        }

        private void GoToSettings_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("app_settings");
        }

        private void ApiSettingsCard_Click(object sender, MouseButtonEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("api_settings");
        }

        private void GoToApiSettings_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("api_settings");
        }

        /// <summary>
        /// Literature library has only a button handler here, with no card counterpart in this
        /// file.
        /// </summary>
        private void GoToLiteratureLibrary_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("literature_library");
        }

        private void GoToKnowledgeBase_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("knowledge_base");
        }

        private void GoToCredentialManager_Click(object sender, RoutedEventArgs e)
        {
            // Credential manager opens directly, without going through EnsureLogin.
            FeatureNavigationService.NavigateInShell("credential_manager");
        }

        private void GoToMyTopics_Click(object sender, RoutedEventArgs e)
        {
            FeatureNavigationService.NavigateInShell("my_topics");
        }

        private void GoToMemoryVisualization_Click(object sender, RoutedEventArgs e)
        {
            // Memory visualization is likewise reached only through this button handler.
            FeatureNavigationService.NavigateInShell("memory_visualization");
        }

        private void OpenChat_Click(object sender, RoutedEventArgs e)
        {
            // Opening chat calls WindowManager.ShowHomeWindow instead of a shell route, so it does
            // not pass through FeatureNavigationService at all.
            WindowManager.ShowHomeWindow();
        }
    }
}
