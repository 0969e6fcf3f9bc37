/*
 * Paper size name, four margins, gutter and header and footer distances. GutterWidth has no
 * initializer and so starts at 0.
 */
namespace AcademicPaperAssistant.Models
{
    public class PageLayoutSpec
    {
        public string PaperSize { get; set; } = "A4";
        public double MarginTop { get; set; } = 33.5;
        public double MarginBottom { get; set; } = 33.5;
        public double MarginLeft { get; set; } = 27.5;
        public double MarginRight { get; set; } = 27.5;
        public double GutterWidth { get; set; }
        public double HeaderDistance { get; set; } = 15;
        public double FooterDistance { get; set; } = 15;
    }
}
