/*
 * Prints a PDF contract by rendering each page to a bitmap at the printer's resolution and drawing
 * it into a ContractPrintDevice context. Send opens and checks the PDF, opens the device and
 * computes every page's layout. It then starts the job and, for each page, re-reads the geometry,
 * draws the page and finishes it. Sizes are handled in hundredths of an inch until DrawPage
 * converts them to pixels. Failures surface as ContractPrintException, whose flags say whether the
 * original can be saved and whether output may exist.
 */
using System.Drawing.Drawing2D;
using PdfiumPrinter;

namespace LorreTor;

/// <summary>
/// A job that could not be sent without risking partial or duplicate output.
/// </summary>
internal sealed class ContractPrintException : Exception
{
    public ContractPrintException(
        string reason,
        bool canSaveOriginal = true,
        bool uncertain = false)
        : base(reason)
    {
        CanSaveOriginal = canSaveOriginal;
        Uncertain = uncertain;
    }

    /// <summary>
    /// False when the PDF itself failed before any printer output had started.
    /// </summary>
    public bool CanSaveOriginal { get; }

    /// <summary>
    /// True when a failure happened after the print job was started, so the
    /// printer may still produce output for it.
    /// </summary>
    public bool Uncertain { get; }
}

internal static class ContractPdfPrinter
{
    /// <summary>
    /// Paper is the kind the device reported when opened. Reduced is true when any page was drawn
    /// narrower than its natural width.
    /// </summary>
    internal readonly record struct Result(
        System.Drawing.Printing.PaperKind Paper,
        bool Reduced);

    public static Result Send(
        byte[] original,
        string printerName,
        int copies,
        PrintSettings settings,
        string? outputFile = null)
    {
        using var source = new MemoryStream(original, writable: false);
        using var pdf = OpenPdf(source);
        // The PDF is opened and checked before the printer name and copy count, so an unreadable
        // PDF is reported as such even when no printer is chosen.
        if (pdf.PageCount == 0)
        {
            throw new ContractPrintException(
                "The PDF contains no pages.",
                canSaveOriginal: true,
                uncertain: false);
        }
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new ContractPrintException(
                "Select a printer for Contracts in BrareVan Companion.",
                canSaveOriginal: true,
                uncertain: false);
        }
        // The copy count is cast to short below.
        if (copies is < 1 or > short.MaxValue)
        {
            throw new ContractPrintException(
                "The requested number of copies is outside the Windows printing range.",
                canSaveOriginal: true,
                uncertain: false);
        }

        // Set once Start succeeds; from then on the outer handlers mark every failure Uncertain.
        // Exceptions thrown before that, including Layout's ContractPrintExceptions, pass through
        // both handlers unchanged.
        bool jobStarted = false;
        try
        {
            bool landscape = string.Equals(
                settings.Orientation,
                "landscape",
                StringComparison.OrdinalIgnoreCase);

            using var device = ContractPrintDevice.Open(
                printerName,
                landscape,
                (short)copies,
                out var paper);
            var geometry = ContractPrintDevice.ReadGeometry(device);
            var letter = paper is System.Drawing.Printing.PaperKind.Letter;
            // Layouts for all pages are computed before Start, so margin, page-size and Actual
            // Size problems are reported before any output exists.
            var firstPageLayouts = pdf.PageSizes
                .Select(size => Layout(size, geometry, settings, letter))
                .ToArray();
            bool reduced = false;

            ContractPrintDevice.Start(device, outputFile);
            jobStarted = true;
            try
            {
                for (int page = 0; page < pdf.PageCount; page++)
                {
                    ContractPrintDevice.BeginPage(device);
                    // Re-read geometry for each page and refuse to draw a stale
                    // layout if the paper or orientation changed inside the driver.
                    var pageGeometry = ContractPrintDevice.ReadGeometry(device);
                    // Although this is built with uncertain false, the outer handler reissues it
                    // with Uncertain true because the job has already started.
                    if (!pageGeometry.Matches(paper, landscape))
                    {
                        throw new ContractPrintException(
                            "The printer changed the paper size or orientation while the job was sending.",
                            canSaveOriginal: true,
                            uncertain: false);
                    }
                    var pageSize = pdf.PageSizes[page];
                    // The precomputed layout is reused when the geometry is unchanged. Otherwise
                    // Layout runs again, and any exception it throws is then reported as
                    // uncertain.
                    var layout = pageGeometry == geometry
                        ? firstPageLayouts[page]
                        : Layout(pageSize, pageGeometry, settings, letter);
                    // This compares the drawn width with the page's natural width in hundredths of
                    // an inch. An A4 page 595 points wide is 826.39, so a layout 780 wide sets
                    // reduced. The 0.01 allows for float rounding.
                    reduced |= layout.Width < pageSize.Width * 100F / 72F - 0.01F;
                    DrawPage(pdf, page, device, pageGeometry, layout);
                    ContractPrintDevice.FinishPage(device);
                }
                ContractPrintDevice.Finish(device);
                return new Result(paper, reduced);
            }
            catch
            {
                // Close the document before interpreting the failure.
                ContractPrintDevice.AbortDoc(device);
                throw;
            }
        }
        catch (ContractPrintException failure) when (jobStarted)
        {
            throw new ContractPrintException(
                failure.Message,
                canSaveOriginal: true,
                uncertain: true);
        }
        catch (Exception failure)
            when (failure is not ContractPrintException)
        {
            // Any other exception gets a generic message chosen by whether the job had started.
            // ContractPrintException is excluded here so one thrown before Start keeps its own
            // message and flags.
            throw new ContractPrintException(
                jobStarted
                    ? "Companion couldn't render or finish sending a contract page."
                    : "Companion couldn't prepare the contract for the selected printer.",
                canSaveOriginal: true,
                uncertain: jobStarted);
        }
    }

    private static PdfDocument OpenPdf(Stream stream)
    {
        try
        {
            return PdfDocument.Load(stream);
        }
        catch (PdfException exception) when (
            exception.Error is PdfError.PasswordProtected or PdfError.UnsupportedSecurityScheme)
        {
            // A password or unsupported security scheme still means the bytes are a PDF, so the
            // original may be saved. Any other load error means the data is not a usable PDF, so
            // CanSaveOriginal is false.
            throw new ContractPrintException(
                "Companion couldn't open this protected PDF for printing.",
                canSaveOriginal: true,
                uncertain: false);
        }
        catch (PdfException)
        {
            throw new ContractPrintException(
                "The data received could not be opened as a PDF.",
                canSaveOriginal: false,
                uncertain: false);
        }
        catch (Exception)
        {
            throw new ContractPrintException(
                "Companion couldn't read the PDF. Check the Companion installation.",
                canSaveOriginal: false,
                uncertain: false);
        }
    }

    internal static RectangleF Layout(
        SizeF points,
        ContractPrintDevice.Geometry geometry,
        PrintSettings settings,
        bool letter)
    {
        // Margins are converted from millimetres to hundredths of an inch (1 mm ≈ 3.937). A 10 mm
        // left margin starts the area at 39.37, and the right and bottom margins are subtracted
        // from the paper size.
        var configuredPaper = RectangleF.FromLTRB(
            (float)settings.MarginLeftMm * (100F / 25.4F),
            (float)settings.MarginTopMm * (100F / 25.4F),
            geometry.Paper.Width - (float)settings.MarginRightMm * (100F / 25.4F),
            geometry.Paper.Height - (float)settings.MarginBottomMm * (100F / 25.4F));
        var intersection = RectangleF.Intersect(geometry.Printable, configuredPaper);
        if (!(intersection.Width > 0) || !(intersection.Height > 0))
        {
            throw new ContractPrintException(
                "The configured margins leave no space on the printer's paper.",
                canSaveOriginal: true,
                uncertain: false);
        }

        var source = new SizeF(points.Width * 100F / 72F, points.Height * 100F / 72F);
        if (source.Width <= 0 || source.Height <= 0 ||
            !float.IsFinite(source.Width) || !float.IsFinite(source.Height))
        {
            throw new ContractPrintException(
                "A page in the PDF has an invalid size.",
                canSaveOriginal: true,
                uncertain: false);
        }

        intersection.Offset(-geometry.Printable.X, -geometry.Printable.Y);
        var drawn = PdfPrintHelper.CalculateAdjustedDrawRectangle(
            source,
            intersection,
            settings,
            letter);
        if (drawn.Width > intersection.Width + 0.01F ||
            drawn.Height > intersection.Height + 0.01F)
        {
            throw new ContractPrintException(
                "Actual Size would cut off the page. Choose Fit to page or Shrink only for contracts.",
                canSaveOriginal: true,
                uncertain: false);
        }
        // Rejects a page smaller than one device pixel; for example, 0.1 hundredths of an inch at
        // 600 dpi is 0.6 pixels.
        if (drawn.Width * geometry.DpiX / 100F < 1F ||
            drawn.Height * geometry.DpiY / 100F < 1F)
        {
            throw new ContractPrintException(
                "The contract page would be too small to print within the configured margins.",
                canSaveOriginal: true,
                uncertain: false);
        }

        return drawn;
    }

    private static void DrawPage(
        PdfDocument pdf,
        int page,
        ContractPrintDevice.DeviceContext device,
        ContractPrintDevice.Geometry geometry,
        RectangleF layout)
    {
        float xRatio = geometry.DpiX / 100F;
        float yRatio = geometry.DpiY / 100F;
        // Converts hundredths of an inch to device pixels. At 600 dpi, a layout at X 25 with width
        // 800 maps to pixel 150 with a width of 4800.
        var deviceBounds = new RectangleF(
            layout.X * xRatio,
            layout.Y * yRatio,
            layout.Width * xRatio,
            layout.Height * yRatio);
        using var image = pdf.Render(
            page,
            Math.Max(1, (int)Math.Round(deviceBounds.Width)),
            Math.Max(1, (int)Math.Round(deviceBounds.Height)),
            geometry.DpiX,
            geometry.DpiY,
            true);
        using var graphics = Graphics.FromHdc(device.DangerousGetHandle());
        // Pixel units match deviceBounds. Because the bitmap was rendered at the rounded target
        // size, nearest-neighbour keeps the small leftover difference from being smoothed.
        graphics.PageUnit = GraphicsUnit.Pixel;
        graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        graphics.DrawImage(image, deviceBounds);
    }
}
