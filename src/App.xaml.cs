using System.Windows;

namespace AcademicPaperAssistant;

public partial class App : Application
{
}
