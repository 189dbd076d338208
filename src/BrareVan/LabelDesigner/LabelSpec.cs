namespace BrareVan.LabelDesigner;

/// <summary>
/// The single source of truth for the label. Everything builds on the same 50 x 28 mm basis
/// and the same point-per-millimetre conversion.
/// </summary>
internal static class LabelSpec
{
    /// <summary>The tape is 50 mm wide.</summary>
    public const float WidthMm = 50f;

    /// <summary>The tape is 28 mm tall.</summary>
    public const float HeightMm = 28f;

    /// <summary>
    /// The inset from every edge which is treated as non-printable. Printers cannot place ink
    /// right to the edge of the media.
    /// </summary>
    public const float SafeMarginMm = 1.5f;

    /// <summary>
    /// Millimetres to points. <c>72 / 25.4</c>.
    /// </summary>
    public const float PointsPerMm = 72f / 25.4f;

    /// <summary>
    /// Returns null when the design can be printed, otherwise a message for the user about the
    /// first problem found; checks run in this order and stop at the first failure.
    /// </summary>
    public static string? Validate(LabelDesign design)
    {
        // Every field and its text must exist before any position is read. A logo with an image
        // attached must carry data, but a logo with no image passes.
        if (design?.Logo is null || design.Description?.Text is null || design.Price?.Text is null ||
            design.Details?.Text is null || design.Barcode?.Value is null || design.Logo.Image is { Data: null })
        {
            return "The label is missing required fields.";
        }

        var logo = design.Logo;
        if (!ValidBox(logo.XMm, logo.YMm, logo.WidthMm, logo.HeightMm))
        {
            return "Enter valid positions and dimensions for the logo.";
        }

        var texts = new (string Label, TextField Field)[]
        {
            ("description", design.Description), ("price", design.Price), ("stock details", design.Details)
        };
        foreach (var (label, field) in texts)
        {
            // Type size is in points and must lie between 1 and 48 inclusive.
            if (!ValidBox(field.XMm, field.YMm, field.WidthMm, field.HeightMm) || !InRange(field.SizePt, 1f, 48f))
            {
                return $"Enter valid positions, dimensions and type size for the {label}.";
            }
            // Length counts UTF-16 characters, so line breaks count toward the 500.
            if (field.Text.Length > 500)
            {
                return $"Keep the {label} to 500 characters or fewer.";
            }
        }

        // A width of 0.1 is the smallest box ValidBox accepts, so X must stay at least 0.1 mm
        // inside the right edge.
        var barcode = design.Barcode;
        // The barcode draws its own quiet zone and the renderer checks its width, so only its bar
        // and text span must fit.
        if (!ValidBox(barcode.XMm, barcode.YMm, 0.1f, barcode.HeightMm) || barcode.HeightMm < ItfBarcode.DotMm)
        {
            return "Enter a valid barcode position and a height of at least 0.125 mm.";
        }
        return null;
    }

    /// <summary>
    /// Boxes may extend to the label edge.
    /// </summary>
    private static bool ValidBox(float x, float y, float width, float height) =>
        InRange(x, 0, WidthMm) && InRange(y, 0, HeightMm) && InRange(width, 0.1f, WidthMm - x) && InRange(height, 0.1f, HeightMm - y);

    /// <summary>
    /// Both ends are inclusive. A NaN fails every comparison, so it is rejected. In ValidBox the
    /// width must fit in what remains after X: X = 2 allows widths up to 48.
    /// </summary>
    private static bool InRange(float value, float min, float max) => value >= min && value <= max;

    /// <summary>
    /// The layout is printed as a baseline: the company mark across the top, the description and
    /// price beside each other, then the stock details with the bar code beneath.
    /// </summary>
    public static readonly LabelDesign Sample = new(
        new LogoField(true, null, 2.0f, 1.75f, 32.0f, 6.75f),
        new TextField("Sony PSP CFI-Y10916\n(S/N: H13800RS010307766) in case", 2.0f, 8.50f, 46.0f, 6.875f, 8f),
        new TextField("$225", 23.0f, 14.70f, 25.0f, 8.25f, 21f),
        new TextField("BEB25J9 / IK / 251021 / (438858)", 2.0f, 23.25f, 46.0f, 3.15f, 7f),
        new BarcodeField("438858", 2.0f, 15.5f, 6.125f));
}
