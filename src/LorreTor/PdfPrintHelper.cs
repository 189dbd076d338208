/*
 * Prints PDF bytes to a named printer by writing them to a temporary file, loading that file with
 * the Pdfium wrapper and drawing one rasterized page per PrintPage event of a System.Drawing
 * PrintDocument. PrintPdf picks one of two render paths: native resolution, with or without the
 * dialog settings, or the legacy fit path. Each path's handler keeps a page counter across events
 * and sets HasMorePages until PageCount is reached. Settings in millimetres are converted to
 * hundredths of an inch before they reach paper sizes, margins and draw rectangles.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using PdfiumDocument = PdfiumPrinter.PdfDocument;

namespace LorreTor;

/// <summary>Per-job print settings captured from the print dialog.</summary>
public class PrintSettings
{
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public string Orientation { get; set; } = "portrait";
    public bool ApplyAdjustedLayout { get; set; }
    public string ScaleMode { get; set; } = "fit";
    public double MarginTopMm { get; set; }
    public double MarginBottomMm { get; set; }
    public double MarginLeftMm { get; set; }
    public double MarginRightMm { get; set; }
    public bool CenterHorizontal { get; set; }
    public bool CenterVertical { get; set; }

    /// <summary>
    /// True only when every field equals a freshly constructed instance, ApplyAdjustedLayout aside,
    /// which is not compared; the string tests are case-sensitive, so "Portrait" does not count as
    /// default.
    /// </summary>
    public bool IsDefault =>
        WidthMm == 0 && HeightMm == 0 &&
        Orientation == "portrait" && ScaleMode == "fit" &&
        MarginTopMm == 0 && MarginBottomMm == 0 &&
        MarginLeftMm == 0 && MarginRightMm == 0 &&
        !CenterHorizontal && !CenterVertical;

    /// <summary>
    /// The job type is lowercased invariantly, so "Receipt" matches; "contract", "report" and
    /// unknown types all produce values for which IsDefault is true, while the label types differ
    /// only by ScaleMode "actual".
    /// </summary>
    public static PrintSettings DefaultFor(string jobType) => jobType.ToLowerInvariant() switch
    {
        // Receipts print at actual size by default (no fit-to-page scaling).
        "receipt" => new PrintSettings
        {
            WidthMm = 80,
            HeightMm = 0,
            Orientation = "portrait",
            ScaleMode = "actual",
            MarginTopMm = 0, MarginBottomMm = 0, MarginLeftMm = 0, MarginRightMm = 0,
            CenterHorizontal = true,
        },
        "contract" => new PrintSettings
        {
            WidthMm = 0,
            HeightMm = 0,
            Orientation = "portrait",
            ScaleMode = "fit",
        },
        "stocklabel" => new PrintSettings
        {
            WidthMm = 0,
            HeightMm = 0,
            Orientation = "portrait",
            ScaleMode = "actual",
        },
        "jewellabel" => new PrintSettings
        {
            WidthMm = 0,
            HeightMm = 0,
            Orientation = "portrait",
            ScaleMode = "actual",
        },
        "report" => new PrintSettings
        {
            WidthMm = 0,
            HeightMm = 0,
            Orientation = "portrait",
            ScaleMode = "fit",
        },
        _ => new PrintSettings(),
    };
}

public static class PdfPrintHelper
{
    /// <summary>
    /// Routing example: dialog settings for a receipt carry ApplyAdjustedLayout and go to the
    /// adjusted native path; stock label defaults use "actual" and go native without settings;
    /// "shrink" without the adjusted flag goes to the legacy path.
    /// </summary>
    public static void PrintPdf(byte[] pdfData, string printerName, int copies = 1, PrintSettings? settings = null)
    {
        // The GUID in "N" format gives each call its own file, so concurrent jobs do not overwrite
        // each other's PDF.
        string tempFile = Path.Combine(
            Path.GetTempPath(),
            $"LorreTor_{Guid.NewGuid():N}.pdf"
        );

        try
        {
            File.WriteAllBytes(tempFile, pdfData);

            // The null-conditional comparison makes a null settings object fall through to the
            // next test instead of throwing.
            if (settings?.ApplyAdjustedLayout == true)
            {
                PrintAtNativeResolution(tempFile, printerName, copies, settings);
            }
            else if (settings == null || settings.IsDefault || "actual".Equals(settings.ScaleMode, StringComparison.OrdinalIgnoreCase))
            {
                // Settings are deliberately not passed here, so paper size, orientation, margins
                // and centring are ignored and each page is drawn at its own PDF size from the
                // origin.
                PrintAtNativeResolution(tempFile, printerName, copies);
            }
            else
            {
                PrintWithLegacyFitSettings(tempFile, printerName, copies, settings);
            }
        }
        finally
        {
            // Delete failures are swallowed so they cannot replace an exception thrown while
            // printing.
            try
            {
                File.Delete(tempFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Paper, orientation and margins are set before any page prints, because PrintPage reads
    /// MarginBounds derived from them.
    /// </summary>
    private static void PrintAtNativeResolution(string pdfPath, string printerName, int copies, PrintSettings? settings = null)
    {
        using var doc = PdfiumDocument.Load(pdfPath);
        using var printDoc = new PrintDocument();

        printDoc.PrinterSettings.PrinterName = printerName;
        printDoc.PrinterSettings.Copies = (short)copies;
        printDoc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        if (settings is not null)
        {
            ApplyPaperSize(printDoc, settings);
            printDoc.DefaultPageSettings.Landscape =
                string.Equals(settings.Orientation, "landscape", StringComparison.OrdinalIgnoreCase);
            printDoc.DefaultPageSettings.Margins = new Margins(
                MmToHundredthsOfInch(settings.MarginLeftMm),
                MmToHundredthsOfInch(settings.MarginRightMm),
                MmToHundredthsOfInch(settings.MarginTopMm),
                MmToHundredthsOfInch(settings.MarginBottomMm));
        }

        // Use the highest custom resolution the printer advertises; otherwise fall back to the graphics dpi.
        float renderDpiX = 0f, renderDpiY = 0f;
        // When no Custom entry exists both values stay 0 and the handler falls back to the
        // Graphics dpi; a non-positive Y is replaced by X.
        foreach (PrinterResolution res in printDoc.PrinterSettings.PrinterResolutions)
        {
            if (res.Kind == PrinterResolutionKind.Custom && res.X > renderDpiX)
            {
                renderDpiX = res.X;
                renderDpiY = res.Y > 0 ? res.Y : res.X;
            }
        }

        int currentPage = 0;
        // currentPage is captured by the handler, so each event renders the next page and the
        // counter persists between events.
        printDoc.PrintPage += (_, e) =>
        {
            if (e.Graphics is null) return;

            float dpiX = renderDpiX > 0 ? renderDpiX : e.Graphics.DpiX;
            float dpiY = renderDpiY > 0 ? renderDpiY : e.Graphics.DpiY;
            SizeF pointSize = doc.PageSizes[currentPage];
            // One point is 1/72 inch, so multiplying by 100/72 gives hundredths of an inch; an A4
            // page of 595 × 842 pt becomes about 826.4 × 1169.4.
            SizeF logicalSize = new(pointSize.Width * 100f / 72f, pointSize.Height * 100f / 72f);
            RectangleF drawRectangle;
            int renderPixelWidth, renderPixelHeight;
            if (settings is null)
            {
                drawRectangle = new RectangleF(0, 0, (int)logicalSize.Width, (int)logicalSize.Height);
            }
            else
            {
                // Both rectangles are in hundredths of an inch measured from the paper edge;
                // intersecting keeps the drawing inside the user's margins and inside the
                // printer's hard margins.
                var printableArea = GetPrintableArea(e.Graphics);
                var target = RectangleF.Intersect(printableArea, e.MarginBounds);
                if (target.Width <= 0 || target.Height <= 0)
                {
                    // The exception leaves Print and PrintPdf, but the temporary file is still
                    // deleted by the finally block.
                    throw new InvalidOperationException("The paper size and margins leave no printable area.");
                }
                // The Graphics origin sits at the printable area's corner, not the paper edge, so
                // the hard-margin offset is subtracted to move the target into drawing
                // coordinates.
                target.Offset(-printableArea.X, -printableArea.Y);

                drawRectangle = CalculateAdjustedDrawRectangle(logicalSize, target, settings);
                // Clipping cuts off any part of an "actual" or centred page that is larger than
                // the target.
                e.Graphics.SetClip(target, System.Drawing.Drawing2D.CombineMode.Intersect);
            }
            // The bitmap is sized to the drawn area at device dpi: 826.4 hundredths at 600 dpi
            // gives 4958 pixels; Max(1) prevents a zero-pixel render for tiny rectangles.
            renderPixelWidth = settings is null
                ? (int)(pointSize.Width * dpiX / 72f)
                : Math.Max(1, (int)Math.Round(drawRectangle.Width * dpiX / 100f));
            renderPixelHeight = settings is null
                ? (int)(pointSize.Height * dpiY / 72f)
                : Math.Max(1, (int)Math.Round(drawRectangle.Height * dpiY / 100f));
            using var image = doc.Render(currentPage, renderPixelWidth, renderPixelHeight, dpiX, dpiY, printAnnotations: true);

            // The bitmap already matches the device resolution, so nearest-neighbour drawing
            // avoids blending neighbouring pixels.
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(image, drawRectangle);

            currentPage++;
            e.HasMorePages = currentPage < doc.PageCount;
        };

        printDoc.Print();
    }

    // `shrinkOnly` forces shrink-only scaling, so the drawn rectangle is never larger than the target area.
    internal static RectangleF CalculateAdjustedDrawRectangle(
        SizeF sourceSize, RectangleF target, PrintSettings settings, bool shrinkOnly = false)
    {
        // The smaller ratio fits both dimensions without distortion: 826 × 1169 into 780 × 1100
        // gives min(0.944, 0.941) = 0.941.
        float fitScale = Math.Min(target.Width / sourceSize.Width, target.Height / sourceSize.Height);
        // A null ScaleMode falls to the fit branch; "shrink" caps the scale at 1 so small pages
        // are never enlarged.
        float scale = (shrinkOnly ? "shrink" : settings.ScaleMode?.ToLowerInvariant()) switch
        {
            "actual" => 1f,
            "shrink" => Math.Min(1f, fitScale),
            _ => fitScale,
        };

        float width = sourceSize.Width * scale;
        float height = sourceSize.Height * scale;
        // When the page is wider than the target the offset goes negative, spreading the overflow
        // equally on both sides for the caller's clip.
        float x = settings.CenterHorizontal
            ? target.X + (target.Width - width) / 2
            : target.X;
        float y = settings.CenterVertical
            ? target.Y + (target.Height - height) / 2
            : target.Y;
        return new RectangleF(x, y, width, height);
    }

    [DllImport("gdi32.dll", ExactSpelling = true)]
    internal static extern int GetDeviceCaps(IntPtr hdc, DeviceCapability capability);

    /// <summary>
    /// Values are the GDI GetDeviceCaps indices HORZRES, VERTRES, LOGPIXELSX, LOGPIXELSY,
    /// PHYSICALWIDTH, PHYSICALHEIGHT, PHYSICALOFFSETX and PHYSICALOFFSETY.
    /// </summary>
    internal enum DeviceCapability
    {
        PrintableWidth = 8,
        PrintableHeight = 10,
        LogPixelsX = 88,
        LogPixelsY = 90,
        PhysicalWidth = 110,
        PhysicalHeight = 111,
        PhysicalOffsetX = 112,
        PhysicalOffsetY = 113,
    }

    /// <summary>
    /// Returns the hard-margin offset and printable size in hundredths of an inch, relative to the
    /// paper edge.
    /// </summary>
    private static RectangleF GetPrintableArea(Graphics graphics)
    {
        // The Graphics cannot be drawn on while its HDC is held, so the finally block releases it
        // before the caller continues.
        IntPtr hdc = graphics.GetHdc();
        try
        {
            // Despite the names, these hold hundredths of an inch per device pixel: at 600 dpi an
            // offset of 150 pixels becomes 25, a quarter inch.
            float dpiX = 100f / GetDeviceCaps(hdc, DeviceCapability.LogPixelsX);
            float dpiY = 100f / GetDeviceCaps(hdc, DeviceCapability.LogPixelsY);
            return new(
                GetDeviceCaps(hdc, DeviceCapability.PhysicalOffsetX) * dpiX,
                GetDeviceCaps(hdc, DeviceCapability.PhysicalOffsetY) * dpiY,
                GetDeviceCaps(hdc, DeviceCapability.PrintableWidth) * dpiX,
                GetDeviceCaps(hdc, DeviceCapability.PrintableHeight) * dpiY);
        }
        finally
        {
            graphics.ReleaseHdc(hdc);
        }
    }

    // PrintDocument pages are expressed as hundredths of an inch.
    private static void ApplyPaperSize(PrintDocument printDoc, PrintSettings settings)
    {
        // With both dimensions 0 the printer's current paper is kept unchanged.
        if (settings.WidthMm == 0 && settings.HeightMm == 0) return;

        PaperSize defaultSize = printDoc.DefaultPageSettings.PaperSize;
        // A zero side keeps the default paper's side: a receipt's 80 mm width becomes 315 with the
        // height taken from the current paper.
        int width = settings.WidthMm > 0 ? MmToHundredthsOfInch(settings.WidthMm) : defaultSize.Width;
        int height = settings.HeightMm > 0 ? MmToHundredthsOfInch(settings.HeightMm) : defaultSize.Height;
        // A size listed by the driver is preferred over a custom one; a custom PaperSize is
        // created only when no listed size is within tolerance.
        if (!MatchesPaper(defaultSize, width, height))
        {
            PaperSize? supported = printDoc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(
                size => MatchesPaper(size, width, height));
            printDoc.DefaultPageSettings.PaperSize = supported ?? new PaperSize("BrareVan custom", width, height);
        }
    }

    /// <summary>
    /// Allows 3 hundredths (about 0.76 mm) on each side so millimetre rounding still matches, e.g.
    /// 210 mm → 827 against a driver A4 of 827; sides are not swapped for landscape.
    /// </summary>
    internal static bool MatchesPaper(PaperSize size, int width, int height) =>
        Math.Abs(size.Width - width) <= 3 && Math.Abs(size.Height - height) <= 3;

    public static void PrintPdfFromBase64(string base64Pdf, string printerName, int copies = 1, PrintSettings? settings = null)
    {
        // Convert.FromBase64String throws FormatException for malformed input, before any
        // temporary file is written.
        byte[] pdfData = Convert.FromBase64String(base64Pdf);
        PrintPdf(pdfData, printerName, copies, settings);
    }

    private static void PrintWithLegacyFitSettings(string pdfPath, string printerName, int copies, PrintSettings settings)
    {
        using var doc = PdfiumDocument.Load(pdfPath);
        using var printDoc = new PrintDocument();

        printDoc.PrinterSettings.PrinterName = printerName;
        printDoc.PrinterSettings.Copies = (short)copies;

        // A custom paper is created only when a width is given; a height with a zero width is
        // ignored here.
        if (settings.WidthMm > 0)
        {
            int widthHundredthsInch = MmToHundredthsOfInch(settings.WidthMm);
            int heightHundredthsInch = settings.HeightMm > 0
                ? MmToHundredthsOfInch(settings.HeightMm)
                : MmToHundredthsOfInch(297);        // A4 height for continuous roll simulation
            var customSize = new PaperSize(
                $"Custom_{widthHundredthsInch}x{heightHundredthsInch}",
                widthHundredthsInch, heightHundredthsInch);
            printDoc.DefaultPageSettings.PaperSize = customSize;
        }

        printDoc.DefaultPageSettings.Landscape = settings.Orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase);
        // Margins are always applied on this path, so MarginBounds below shrinks the target.
        printDoc.DefaultPageSettings.Margins = new Margins(
            MmToHundredthsOfInch(settings.MarginLeftMm),
            MmToHundredthsOfInch(settings.MarginRightMm),
            MmToHundredthsOfInch(settings.MarginTopMm),
            MmToHundredthsOfInch(settings.MarginBottomMm)
        );

        int currentPage = 0;
        int totalPages = doc.PageCount;

        printDoc.PrintPage += (sender, e) =>
        {
            if (e.Graphics == null) return;

            var marginBounds = e.MarginBounds;
            // Only DpiX is read and used for both axes of the render.
            int dpi = (int)e.Graphics.DpiX;

            // The page keeps its own shape: it is placed by its size in hundredths of an inch and
            // rendered at the size it is drawn.
            SizeF pointSize = doc.PageSizes[currentPage];
            // The page size is truncated to whole hundredths before scaling, so scaled sizes may
            // be a fraction smaller than exact.
            var drawRect = CalculateLegacyDrawRectangle(
                new Size((int)(pointSize.Width * 100f / 72f), (int)(pointSize.Height * 100f / 72f)), marginBounds, settings);

            int renderWidth = (int)(drawRect.Width * dpi / 100.0);
            int renderHeight = (int)(drawRect.Height * dpi / 100.0);

            // A 10-pixel floor keeps the renderer from receiving a zero or near-zero bitmap size.
            if (renderWidth < 10) renderWidth = 10;
            if (renderHeight < 10) renderHeight = 10;

            using var image = doc.Render(currentPage, renderWidth, renderHeight, dpi, dpi, printAnnotations: false);

            e.Graphics.DrawImage(image, drawRect);

            currentPage++;
            e.HasMorePages = currentPage < totalPages;
        };

        printDoc.Print();
    }

    private static Rectangle CalculateLegacyDrawRectangle(Size sourceSize, Rectangle targetArea, PrintSettings settings)
    {
        int x = targetArea.X;
        int y = targetArea.Y;
        int width;
        int height;

        // Integer rectangle: widths and heights are truncated after scaling.
        switch (settings.ScaleMode.ToLowerInvariant())
        {
            case "actual":
                width = sourceSize.Width;
                height = sourceSize.Height;
                break;

            case "shrink":
                // "shrink" keeps the original size only when both sides fit; otherwise it scales
                // exactly like "fit".
                if (sourceSize.Width <= targetArea.Width && sourceSize.Height <= targetArea.Height)
                {
                    width = sourceSize.Width;
                    height = sourceSize.Height;
                }
                else
                {
                    double scale = Math.Min(
                        (double)targetArea.Width / sourceSize.Width,
                        (double)targetArea.Height / sourceSize.Height);
                    width = (int)(sourceSize.Width * scale);
                    height = (int)(sourceSize.Height * scale);
                }
                break;

            case "fit":
            default:
            {
                double scale = Math.Min(
                    (double)targetArea.Width / sourceSize.Width,
                    (double)targetArea.Height / sourceSize.Height);
                width = (int)(sourceSize.Width * scale);
                height = (int)(sourceSize.Height * scale);
                break;
            }
        }

        // Integer division centres by rounding toward zero; a page larger than the area gets a
        // negative offset.
        if (settings.CenterHorizontal)
            x = targetArea.X + (targetArea.Width - width) / 2;

        if (settings.CenterVertical)
            y = targetArea.Y + (targetArea.Height - height) / 2;

        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Multiplies by 100/25.4 and rounds: 25.4 mm gives 100, and 297 mm gives 1169.29, stored as
    /// 1169.
    /// </summary>
    private static int MmToHundredthsOfInch(double mm) => (int)Math.Round(mm * 100.0 / 25.4);
}
