// Part of the WebView2 stand-in (see the README): draws a document's text on pages of the print
// settings' size with System.Drawing and writes them as a PDF, one JPEG image per page.
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;

namespace Microsoft.Web.WebView2.Core;

internal static class TextPdfRenderer
{
    private const float Dpi = 100f;

    public static byte[] Render(string text, CoreWebView2PrintSettings settings)
    {
        var (widthIn, heightIn) = settings.Orientation == CoreWebView2PrintOrientation.Landscape
            ? (settings.PageHeight, settings.PageWidth)
            : (settings.PageWidth, settings.PageHeight);
        if (widthIn <= 0 || heightIn <= 0)
        {
            throw new ArgumentException("The page size must be positive.");
        }

        var (widthPx, heightPx) = ((int)Math.Round(widthIn * Dpi), (int)Math.Round(heightIn * Dpi));
        return WritePdf(DrawPages(text, widthPx, heightPx), widthPx, heightPx, widthIn * 72, heightIn * 72);
    }

    /// <summary>
    /// Lays the paragraphs out right to left from the top of each page and starts a new page
    /// when the next paragraph does not fit.
    /// </summary>
    private static List<byte[]> DrawPages(string text, int widthPx, int heightPx)
    {
        var margin = Dpi / 4;
        var pages = new List<byte[]>();
        using var font = new Font("Tahoma", 11f);
        using var format = new StringFormat(StringFormatFlags.DirectionRightToLeft);
        var paragraphs = new Queue<string>(text.Split('\n'));
        do
        {
            using var page = new Bitmap(widthPx, heightPx);
            page.SetResolution(Dpi, Dpi);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                var y = margin;
                var lineWidth = widthPx - 2 * margin;
                while (paragraphs.Count > 0)
                {
                    var height = g.MeasureString(paragraphs.Peek(), font, (int)lineWidth, format).Height;
                    // A paragraph taller than a whole page is clipped at the page's foot.
                    if (y + height > heightPx - margin && y > margin)
                    {
                        break;
                    }

                    g.DrawString(paragraphs.Dequeue(), font, Brushes.Black, new RectangleF(margin, y, lineWidth, heightPx - margin - y), format);
                    y += height;
                }
            }

            using var jpeg = new MemoryStream();
            page.Save(jpeg, ImageFormat.Jpeg);
            pages.Add(jpeg.ToArray());
        }
        while (paragraphs.Count > 0);

        return pages;
    }

    private static byte[] WritePdf(List<byte[]> pageImages, int widthPx, int heightPx, double widthPt, double heightPt)
    {
        using var pdf = new MemoryStream();
        var offsets = new List<long>();
        void Write(string s) => pdf.Write(Encoding.ASCII.GetBytes(s));
        void BeginObject()
        {
            offsets.Add(pdf.Position);
            Write($"{offsets.Count} 0 obj\n");
        }

        string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        Write("%PDF-1.4\n");
        BeginObject();
        Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        BeginObject();
        var kids = string.Join(" ", pageImages.Select((_, i) => $"{3 + 3 * i} 0 R"));
        Write($"<< /Type /Pages /Kids [{kids}] /Count {pageImages.Count} >>\nendobj\n");

        foreach (var jpeg in pageImages)
        {
            var pageId = offsets.Count + 1;
            var content = $"q {N(widthPt)} 0 0 {N(heightPt)} 0 0 cm /Im0 Do Q\n";

            BeginObject();
            Write($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(widthPt)} {N(heightPt)}] " +
                  $"/Resources << /XObject << /Im0 {pageId + 2} 0 R >> >> /Contents {pageId + 1} 0 R >>\nendobj\n");
            BeginObject();
            Write($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");
            BeginObject();
            Write($"<< /Type /XObject /Subtype /Image /Width {widthPx} /Height {heightPx} /ColorSpace /DeviceRGB " +
                  $"/BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            pdf.Write(jpeg);
            Write("\nendstream\nendobj\n");
        }

        var xrefOffset = pdf.Position;
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            Write($"{offset:D10} 00000 n \n");
        }

        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return pdf.ToArray();
    }
}
