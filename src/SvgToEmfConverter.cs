/*
 * Renders SVG markup with the Svg library into an in-memory EMF+ dual metafile, scaled from 96 DPI
 * to a chosen DPI. ConvertSvgFileToEmf reads a file, converts it at the default 300 DPI and writes
 * the bytes, turning any failure into false; ConvertSvgToEmf returns null on blank input or any
 * exception.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Svg;

namespace AcademicPaperAssistant
{
    public static class SvgToEmfConverter
    {
        public static byte[] ConvertSvgToEmf(string svgContent, float scaleDpi = 300f)
        {
            if (string.IsNullOrWhiteSpace(svgContent))
                return null;

            try
            {
                var svgDoc = SvgDocument.FromSvg<SvgDocument>(svgContent);
                // Only pixel units are used as given; any other unit falls back to 800 by 600.
                float radarWidth = svgDoc.Width.Type == SvgUnitType.Pixel ? svgDoc.Width.Value : 800;
                float radarHeight = svgDoc.Height.Type == SvgUnitType.Pixel ? svgDoc.Height.Value : 600;

                // E.g. 300 DPI gives 3.125, so an 800x600 SVG becomes a 2500x1875 frame.
                float scale = scaleDpi / 96f;
                int width = (int)(radarWidth * scale);
                int height = (int)(radarHeight * scale);

                using (var stream = new MemoryStream())
                {
                    // A screen Graphics supplies the reference device context the Metafile
                    // constructor needs.
                    using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        IntPtr hdc = graphics.GetHdc();
                        Rectangle rect = new Rectangle(0, 0, width, height);
                        using (var metafile = new Metafile(stream, hdc,
                            new RectangleF(0, 0, radarWidth * scale, radarHeight * scale),
                            MetafileFrameUnit.Pixel,
                            EmfType.EmfPlusDual))
                        {
                            // The HDC is released as soon as the metafile exists, since the
                            // Graphics it came from can't be used while it is held.
                            graphics.ReleaseHdc(hdc);

                            using (var metaGraphics = Graphics.FromImage(metafile))
                            {
                                metaGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                                metaGraphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                                metaGraphics.Clear(Color.Transparent);
                                // Scaling the drawing by the same factor as the frame makes the
                                // SVG fill the enlarged frame.
                                metaGraphics.ScaleTransform(scale, scale);
                                svgDoc.Draw(metaGraphics);
                                metaGraphics.Flush();
                            }
                        }
                    }
                    // The bytes are read only after the recording Graphics and metafile are
                    // disposed, so the recording is complete.
                    return stream.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        public static bool ConvertSvgFileToEmf(string svgPath, string emfPath)
        {
            try
            {
                var svgContent = File.ReadAllText(svgPath);
                var emfBytes = ConvertSvgToEmf(svgContent);
                if (emfBytes == null)
                    return false;
                File.WriteAllBytes(emfPath, emfBytes);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
