// Stand-in for the PdfiumPrinter library, which no registry serves here. It holds only the
// members that PdfPrintHelper and ContractPdfPrinter call and hands the work to PDFtoImage
// (PDFium): page count and sizes, and each page rendered at the size the printer asks for.
using System.Drawing;
using System.Drawing.Imaging;
using PDFtoImage;
using SkiaSharp;

namespace PdfiumPrinter;

public enum PdfError
{
    Unknown,
    InvalidFormat,
    PasswordProtected,
    UnsupportedSecurityScheme,
}

public sealed class PdfException(PdfError error, Exception inner) : Exception(inner.Message, inner)
{
    public PdfError Error { get; } = error;
}

public sealed class PdfDocument : IDisposable
{
    private readonly byte[] _pdf;

    private PdfDocument(byte[] pdf)
    {
        _pdf = pdf;
        // Reading the sizes opens the document, so a bad or protected PDF fails here, at Load.
        PageSizes = Call(() => Conversion.GetPageSizes(pdf).ToList());
    }

    public int PageCount => PageSizes.Count;

    /// <summary>Each page's size in points (1/72 inch).</summary>
    public IList<SizeF> PageSizes { get; }

    public static PdfDocument Load(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return new PdfDocument(copy.ToArray());
    }

    public static PdfDocument Load(string path) => new(File.ReadAllBytes(path));

    /// <summary>The page stretched to exactly width × height pixels, tagged with the given dpi.</summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, bool printAnnotations)
    {
        var options = new RenderOptions(Dpi: (int)Math.Round(dpiX), Width: width, Height: height, WithAnnotations: printAnnotations);
        using var rendered = Call(() => Conversion.ToImage(_pdf, page, options: options));
        var image = new Bitmap(rendered.Width, rendered.Height, PixelFormat.Format32bppPArgb);
        var pixels = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
        try
        {
            var layout = new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            rendered.PeekPixels().ReadPixels(layout, pixels.Scan0, pixels.Stride, 0, 0);
        }
        finally
        {
            image.UnlockBits(pixels);
        }
        image.SetResolution(dpiX, dpiY);
        return image;
    }

    public void Dispose()
    {
    }

    private static T Call<T>(Func<T> work)
    {
        try
        {
            return work();
        }
        catch (PDFtoImage.Exceptions.PdfException exception)
        {
            throw new PdfException(exception switch
            {
                PDFtoImage.Exceptions.PdfPasswordProtectedException => PdfError.PasswordProtected,
                PDFtoImage.Exceptions.PdfUnsupportedSecuritySchemeException => PdfError.UnsupportedSecurityScheme,
                PDFtoImage.Exceptions.PdfInvalidFormatException => PdfError.InvalidFormat,
                _ => PdfError.Unknown,
            }, exception);
        }
    }
}
