// Renders one label from its design. Preview is a PNG; ExportPdf is a one-page-per-label
// document with vector text and logo. Validation lives in LabelSpec.Validate — this only draws.
namespace BrareVan.LabelDesigner;

using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Renders the designer's label to a PNG for the page and a PDF for print. Field positions
/// arrive in millimetres and are drawn in PDF points; the barcode snaps to the printer's dot grid.
/// </summary>
internal sealed class LabelRenderer : IDisposable
{
    /// <summary>
    /// All drawing happens in PDF points; millimetre positions from the design pass through this
    /// factor in Rectangle.
    /// </summary>
    const float PointsPerMm = LabelSpec.PointsPerMm;
    const float PageWidth = LabelSpec.WidthMm * PointsPerMm;
    const float PageHeight = LabelSpec.HeightMm * PointsPerMm;

    /// <summary>
    /// The whole label in points: the clip for every label and the hard edge that artwork and the
    /// barcode must stay within.
    /// </summary>
    static readonly SKRect Page = SKRect.Create(PageWidth, PageHeight);

    // Design guide 1.5 mm inside each edge of the label.
    static readonly SKRect SafeArea = Rectangle(LabelSpec.SafeMarginMm, LabelSpec.SafeMarginMm,
        LabelSpec.WidthMm - 2 * LabelSpec.SafeMarginMm, LabelSpec.HeightMm - 2 * LabelSpec.SafeMarginMm);

    /// <summary>
    /// Typefaces and the default logo are loaded once per renderer and released in Dispose.
    /// </summary>
    readonly SKTypeface regular;
    readonly SKTypeface bold;
    readonly LogoArtwork defaultLogo;

    /// <summary>
    /// A null typeface from SkiaSharp becomes an exception, so a renderer cannot be built without
    /// its fonts.
    /// </summary>
    static SKTypeface Face(string name, string assets) =>
        SKTypeface.FromFile(Path.Combine(assets, name)) ?? throw new InvalidOperationException($"Could not load {name}.");

    /// <summary>
    /// Reads fonts and the default logo from the Assets folder beside the application; a missing
    /// asset makes construction throw, from Face, the logo null check or File.ReadAllBytes.
    /// </summary>
    public LabelRenderer()
    {
        var assets = Path.Combine(AppContext.BaseDirectory, "LabelDesigner", "Assets");
        regular = Face("AtkinsonHyperlegible-Regular.ttf", assets);
        bold = Face("AtkinsonHyperlegible-Bold.ttf", assets);
        defaultLogo = LogoArtwork.LoadSvg(File.ReadAllBytes(Path.Combine(assets, "JalreNex-Thermal.svg")))
            ?? throw new InvalidOperationException("Could not load the default JalreNex logo.");
    }

    /// <summary>
    /// Draws the label onto a raster surface and returns it as base64 PNG with the issues and the
    /// barcode's placement in millimetres.
    /// </summary>
    public LabelPreview Preview(LabelDesign design)
    {
        // Four pixels per point (288 dpi).
        const float scale = 4F;
        // Rounding up gives whole pixels, and the scale below maps the exact page onto them; e.g.
        // a 100.1 pt page gives 401 px and a factor of about 4.006 instead of 4.
        var width = (int)MathF.Ceiling(PageWidth * scale);
        var height = (int)MathF.Ceiling(PageHeight * scale);
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Scale(width / PageWidth, height / PageHeight);
        var (issues, bounds) = DrawLabel(surface.Canvas, design);
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return new LabelPreview(Convert.ToBase64String(png.AsSpan()), issues, bounds);
    }

    public (byte[] Pdf, IReadOnlyList<(int Label, LabelIssue Issue)> Issues) ExportPdf(IReadOnlyList<LabelDesign> designs)
    {
        // The PDF is built in memory and read by ToArray only after Close has finished the
        // document. RasterDpi 203.2 is 8 dots per mm (1 / DotMm) times 25.4 mm per inch.
        using var output = new MemoryStream();
        // RasterDpi only sizes rasterized fallbacks, not text or the vector logo.
        using var document = SKDocument.CreatePdf(output, new SKDocumentPdfMetadata
        {
            Title = "BrareVan stock label",
            RasterDpi = 203.2F,
        });

        // Issues from every page go into one list, each tagged with its 1-based label number,
        // which the PDF route uses to index back into its designs.
        var issues = new List<(int, LabelIssue)>();
        for (var index = 0; index < designs.Count; index++)
        {
            // Each design gets its own page of the label's size, and EndPage closes it before the
            // next BeginPage.
            var canvas = document.BeginPage(PageWidth, PageHeight);
            var pageIssues = DrawLabel(canvas, designs[index]).Issues;
            issues.AddRange(pageIssues.Select(issue => (index + 1, issue)));
            document.EndPage();
        }
        document.Close();
        return (output.ToArray(), issues);
    }

    /// <summary>
    /// Splits on any line ending, then greedily packs whitespace-separated words into lines no
    /// wider than width, collapsing runs of spaces. With wrap off, or for a blank paragraph, the
    /// paragraph becomes one trimmed line, so a blank line stays as an empty entry that still takes
    /// vertical space. A word wider than width still gets its own line, left for the caller's fit
    /// check. E.g. if "red wool" fits but "red wool hat" does not, the paragraph yields "red wool"
    /// then "hat".
    /// </summary>
    static IEnumerable<string> TextLines(string text, float width, SKFont font, bool wrap)
    {
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            if (!wrap || string.IsNullOrWhiteSpace(paragraph))
            {
                yield return paragraph.Trim();
                continue;
            }

            var line = "";
            foreach (var word in paragraph.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureText(next) > width)
                {
                    yield return line;
                    line = word;
                    continue;
                }

                line = next;
            }

            yield return line;
        }
    }

    /// <summary>
    /// Only "details" is renamed for messages; every other field name is shown as it is.
    /// </summary>
    static string DisplayName(string field) => field == "details" ? "stock details" : field;

    static SKRect Rectangle(float x, float y, float width, float height) =>
        SKRect.Create(x * PointsPerMm, y * PointsPerMm, width * PointsPerMm, height * PointsPerMm);

    /// <summary>
    /// Containment with 0.01 pt of tolerance on each edge, so float rounding does not flag
    /// something that sits exactly on the edge.
    /// </summary>
    static bool Covers(SKRect outer, SKRect inner) =>
        inner.Left >= outer.Left - 0.01F && inner.Top >= outer.Top - 0.01F &&
        inner.Right <= outer.Right + 0.01F && inner.Bottom <= outer.Bottom + 0.01F;

    (IReadOnlyList<LabelIssue> Issues, Bounds? Barcode) DrawLabel(SKCanvas canvas, LabelDesign design)
    {
        // artwork records each drawn field's visible bounds in drawing order. Later fields check
        // overlap only against what is already there, so the order of the draw calls below decides
        // which overlaps are reported.
        var issues = new List<LabelIssue>();
        var artwork = new List<(string Field, SKRect Bounds)>();
        // Src replaces the pixels with white instead of blending, so the label always starts from
        // an opaque white page.
        canvas.DrawColor(SKColors.White, SKBlendMode.Src);
        canvas.Save();
        canvas.ClipRect(Page, antialias: false);
        DrawLogo(design, canvas, issues, artwork);

        // The description takes its position, size and other settings from LabelSpec.Sample; only
        // its text comes from the design.
        DrawText("description", LabelSpec.Sample.Description with { Text = design.Description.Text }, regular, wrap: true, align: SKTextAlign.Left, canvas, issues, artwork);
        DrawText("price", design.Price, bold, wrap: false, align: SKTextAlign.Right, canvas, issues, artwork);
        DrawText("details", design.Details, regular, wrap: false, align: SKTextAlign.Left, canvas, issues, artwork);
        // Drawn last, so its overlap check sees every other field; the barcode itself is never
        // added to artwork.
        var barcode = DrawBarcode(design.Barcode, canvas, issues, artwork);

        canvas.Restore();
        return (issues, barcode);
    }

    void DrawLogo(LabelDesign design, SKCanvas canvas, List<LabelIssue> issues, List<(string Field, SKRect Bounds)> artwork)
    {
        var field = design.Logo;
        // A hidden logo adds neither issues nor artwork.
        if (!field.Visible)
            return;

        // A supplied image that fails to load is a blocking issue and nothing is drawn; the
        // default logo is used only when no image was given. The custom artwork is disposed on
        // return, while the default one stays owned by the renderer.
        using var custom = field.Image is { } source ? LogoArtwork.Load(source) : null;
        if (field.Image is not null && custom is null)
        {
            issues.Add(new LabelIssue("logo", "Choose a valid SVG, PNG or JPEG logo up to 1 MB.", true));
            return;
        }

        var bounds = Rectangle(field.XMm, field.YMm, field.WidthMm, field.HeightMm);
        // The rectangle returned by Draw, not the field box, is what gets checked and recorded.
        var drawn = (custom ?? defaultLogo).Draw(canvas, bounds);
        AddArtwork("logo", drawn, issues, artwork);
    }

    void DrawText(string name, TextField field, SKTypeface face, bool wrap, SKTextAlign align, SKCanvas canvas, List<LabelIssue> issues, List<(string Field, SKRect Bounds)> artwork)
    {
        // Only price and details make their problems blocking; for the description every issue
        // raised here is a warning.
        var critical = name is "price" or "details";
        // An empty description is skipped without an issue; empty price or details block export.
        if (string.IsNullOrWhiteSpace(field.Text))
        {
            if (critical)
                issues.Add(new LabelIssue(name, $"Enter the {DisplayName(name)}.", true));
            return;
        }

        var box = Rectangle(field.XMm, field.YMm, field.WidthMm, field.HeightMm);
        using var font = new SKFont(face, field.SizePt) { Subpixel = true, Edging = SKFontEdging.Antialias };
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        var metrics = font.Metrics;
        // Skia reports Ascent as negative, so Descent - Ascent is the glyph height; 2% extra
        // spacing is added.
        var lineHeight = (metrics.Descent - metrics.Ascent + metrics.Leading) * 1.02F;
        // Caps the step so a second line placed one step below the first still ends at least 0.15
        // pt above the box bottom; e.g. a 30 pt box with ascent -10 and descent 3 allows at most
        // 16.85 pt.
        if (wrap)
            lineHeight = Math.Min(lineHeight, box.Height + metrics.Ascent - metrics.Descent - 0.15F);
        // Puts the first line's ascent at the top edge of the box.
        var baseline = box.Top - metrics.Ascent;
        // A line fits when its advance is within the box width and its ink, placed at that line's
        // baseline, lies inside the box; empty lines always fit.
        bool Fits(string line, int index)
        {
            if (line.Length == 0)
                return true;
            var advance = font.MeasureText(line, out var measuredInk, paint);
            measuredInk.Offset(box.Left, baseline + index * lineHeight);
            return advance <= box.Width && Covers(box, measuredInk);
        }
        var lines = TextLines(field.Text, box.Width, font, wrap).ToList();
        var clippedOrMissing = false;
        var unsupported = false;
        var inkBounds = SKRect.Empty;
        if (wrap)
        {
            // At the first line that does not fit, walk back to a line that can take an ellipsis
            // after a whole word, and drop every line after it.
            for (var index = 0; index < lines.Count; index++)
            {
                if (Fits(lines[index], index))
                    continue;

                // Walks back from the failing line, dropping trailing words until the line plus an
                // ellipsis fits; if even a bare ellipsis does not fit, the line before is tried.
                // If no line can take it, last ends at -1 and every line is removed.
                var last = index;
                for (; last >= 0; last--)
                {
                    var line = lines[last];
                    while (!Fits(line + "…", last) && line.Length > 0)
                    {
                        var space = line.LastIndexOf(' ');
                        line = space < 0 ? "" : line[..space];
                    }

                    if (Fits(line + "…", last))
                    {
                        lines[last] = line + "…";
                        break;
                    }
                }

                // Drops every line after the one that received the ellipsis; only the first
                // overflow is handled, hence the break.
                lines.RemoveRange(last + 1, lines.Count - last - 1);
                issues.Add(new LabelIssue(name, "Description shortened on label.", false));
                break;
            }
        }

        canvas.Save();
        // Clipping to the field box cuts off any ink outside it, which the overflow issue below
        // reports.
        canvas.ClipRect(box, antialias: false);
        foreach (var line in lines)
        {
            // Empty lines draw nothing but still move the baseline down one step.
            if (line.Length == 0)
            {
                baseline += lineHeight;
                continue;
            }

            unsupported |= !font.ContainsGlyphs(line);
            // Advance places right-aligned text; ink bounds decide clipping and overlap.
            var advanceWidth = font.MeasureText(line, out var measuredInk, paint);
            var left = align == SKTextAlign.Right ? box.Right - advanceWidth : box.Left;
            measuredInk.Offset(left, baseline);
            // Any line whose ink leaves the box flags overflow, even when part of it is still
            // drawn.
            clippedOrMissing |= !Covers(box, measuredInk);
            // Only the part inside the box counts toward inkBounds, and a line wholly outside is
            // not drawn at all.
            measuredInk.Intersect(box);
            if (!measuredInk.IsEmpty)
            {
                canvas.DrawText(line, left, baseline, SKTextAlign.Left, font, paint);
                inkBounds = inkBounds.IsEmpty ? measuredInk : SKRect.Union(inkBounds, measuredInk);
            }

            baseline += lineHeight;
        }

        canvas.Restore();
        if (clippedOrMissing)
            issues.Add(new LabelIssue(name, "Text overflows its field and will be clipped.", critical));
        if (unsupported)
            issues.Add(new LabelIssue(name, "The label font does not cover every character in this field.", critical));
        // A field whose ink was entirely clipped records no artwork, so it takes part in no later
        // overlap checks.
        if (!inkBounds.IsEmpty)
            AddArtwork(name, inkBounds, issues, artwork);
    }

    /// <summary>
    /// Draws the barcode at its native width with position and height snapped to the printer's
    /// dot grid, and reports where it was placed.
    /// </summary>
    Bounds? DrawBarcode(BarcodeField field, SKCanvas canvas, List<LabelIssue> issues, List<(string Field, SKRect Bounds)> artwork)
    {
        // An invalid value adds a blocking issue and returns null, so no bars are drawn and no
        // placement is reported.
        if (!ItfBarcode.IsValid(field.Value))
        {
            issues.Add(new LabelIssue("barcode", "Interleaved 2 of 5 needs an even number of digits (0–9).", true));
            return null;
        }

        // The width follows from the digit count and already lies on the dot grid, e.g. 12 digits
        // give 58 + 216 = 274 dots, or 34.25 mm; only position and height need snapping.
        var markWidth = ItfBarcode.TotalDots(field.Value.Length) * ItfBarcode.DotMm;
        var markX = ItfBarcode.Snap(field.XMm);
        var markY = ItfBarcode.Snap(field.YMm);
        var markHeight = ItfBarcode.Snap(field.HeightMm);
        var box = Rectangle(markX, markY, markWidth, markHeight);
        // The box includes both quiet zones, so they must fit on the page too; a barcode that does
        // not fit is not drawn.
        if (!Covers(Page, box))
        {
            issues.Add(new LabelIssue("barcode", "The barcode and its blank zones must fit inside the label.", true));
            return null;
        }

        // Each earlier field whose recorded artwork touches the box adds its own blocking issue.
        foreach (var item in artwork.Where(item => item.Bounds.IntersectsWith(box)))
            issues.Add(new LabelIssue("barcode", $"Move the barcode or the {DisplayName(item.Field)} to keep the bars and blank zones clear.", true));
        // Leaving the safe area is only a warning; the barcode is still drawn.
        if (!Covers(SafeArea, box))
            issues.Add(new LabelIssue("barcode", "The barcode or its blank zones extend outside the safe area guide.", false));

        using var paint = new SKPaint { Color = SKColors.Black };
        // Bar offsets are in dots from the left edge of the box, quiet zone included; they become
        // millimetres here and points in Rectangle.
        foreach (var (leftDot, widthDots) in ItfBarcode.Bars(field.Value))
            canvas.DrawRect(Rectangle(markX + leftDot * ItfBarcode.DotMm, markY, widthDots * ItfBarcode.DotMm, markHeight), paint);

        // Placement is reported in millimetres, not points.
        return new Bounds(markX, markY, markWidth, markHeight);
    }

    void AddArtwork(string field, SKRect bounds, List<LabelIssue> issues, List<(string Field, SKRect Bounds)> artwork)
    {
        // Price and details are the only fields whose edge problems block and the only ones
        // checked for overlap here.
        var critical = field is "price" or "details";
        // The two checks are exclusive: bounds past the page report only the edge issue, not the
        // safe-area one as well.
        if (!Covers(Page, bounds))
            issues.Add(new LabelIssue(field, "Artwork extends past the label edge and will be clipped.", critical));
        else if (!Covers(SafeArea, bounds))
            issues.Add(new LabelIssue(field, "Artwork extends outside the safe area guide.", false));

        if (critical)
            foreach (var item in artwork.Where(item => item.Bounds.IntersectsWith(bounds)))
                issues.Add(new LabelIssue(field, $"Move the {DisplayName(field)} or the {DisplayName(item.Field)} so both remain readable.", true));

        // Bounds are trimmed to the page before recording, so later overlap checks use only the
        // visible part; nothing is recorded when none of it lies on the page.
        bounds.Intersect(Page);
        if (!bounds.IsEmpty)
            artwork.Add((field, bounds));
    }

    /// <summary>
    /// Releases the typefaces and default logo loaded by the constructor.
    /// </summary>
    public void Dispose()
    {
        defaultLogo.Dispose();
        regular.Dispose();
        bold.Dispose();
    }
}
