// Stand-in for the sharpPDF library: pdfDocument and pdfPage, written as a real PDF through
// PDFsharp. Sizes and positions are in points, with the origin at the page's bottom-left corner.
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace sharpPDF
{
    public class pdfDocument
    {
        readonly PdfDocument _document = new PdfDocument();

        public pdfDocument(string title, string author)
        {
            _document.Info.Title = title;
            _document.Info.Author = author;
        }

        public pdfPage addPage(int width, int height)
        {
            PdfPage page = _document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            return new pdfPage(page, width, height);
        }

        public void createPDF(string outputFile)
        {
            _document.Save(outputFile);
        }
    }

    public class pdfPage
    {
        readonly PdfPage _page;

        public readonly int width;
        public readonly int height;

        internal pdfPage(PdfPage page, int width, int height)
        {
            _page = page;
            this.width = width;
            this.height = height;
        }

        /// <summary>Draws a JPEG or PNG image with its bottom-left corner at (X, Y).</summary>
        public void addImage(byte[] image, int X, int Y, int width, int height)
        {
            using (XGraphics gfx = XGraphics.FromPdfPage(_page))
            using (XImage img = XImage.FromStream(new MemoryStream(image)))
                gfx.DrawImage(img, X, this.height - Y - height, width, height);
        }
    }
}
