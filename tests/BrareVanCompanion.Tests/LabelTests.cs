/*
 * Tests the label designer. These tests cover Interleaved 2 of 5 bar geometry measured in printer
 * dots, ItfBarcode input checks and snapping, the per-field messages from LabelSpec.Validate, and
 * loading and drawing logos with LogoArtwork. Raster encodes a solid SkiaSharp bitmap and DataUrl
 * wraps the bytes as a base64 data URL, which is the form LogoArtwork.Load receives.
 */
using BrareVan.LabelDesigner;
using SkiaSharp;

namespace BrareVanCompanion.Tests;

public class LabelTests
{
    [Fact]
    public void ItfBarsFollowTheDigitPatterns()
    {
        // The standard Interleaved 2 of 5 widths of 0 to 9: the first digit of a pair sets the
        // bars, the second the spaces between them.
        string[] expected = ["nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw", "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn"];
        const string value = "0123456789";
        var bars = ItfBarcode.Bars(value).ToList();
        // The start pattern is two narrow bars with a narrow gap: the first bar covers dots 20 and
        // 21, and the next starts at 24.
        Assert.Equal([(20, 2), (24, 2)], bars.Take(2));
        for (var pair = 0; pair < value.Length / 2; pair++)
        {
            // Skips the two start bars. Six bars are taken so that the sixth, the next pair's
            // first bar or the stop bar, closes the fifth space.
            var group = bars.Skip(2 + pair * 5).Take(6).ToList();
            // A bar counts as narrow only at exactly 2 dots; any other width reads as wide.
            var barWidths = string.Concat(group.Take(5).Select(bar => bar.WidthDots == 2 ? 'n' : 'w'));
            // Each space is the gap from one bar's right edge to the next bar's left edge.
            var spaceWidths = string.Concat(group.Zip(group.Skip(1), (left, right) => right.LeftDot - left.LeftDot - left.WidthDots == 2 ? 'n' : 'w'));
            // For the pair "01", the bars must read nnwwn (digit 0) and the spaces wnnnw (digit
            // 1).
            Assert.Equal(expected[value[pair * 2] - '0'], barWidths);
            Assert.Equal(expected[value[pair * 2 + 1] - '0'], spaceWidths);
        }

        // Stop: wide bar, narrow space, narrow bar, ending one quiet zone before the symbol's end.
        var (wide, last) = (bars[^2], bars[^1]);
        // The wide element is 6 dots, three times the 2-dot narrow one.
        Assert.Equal((6, 2, 2), (wide.WidthDots, last.LeftDot - wide.LeftDot - wide.WidthDots, last.WidthDots));
        Assert.Equal(ItfBarcode.TotalDots(value.Length) - ItfBarcode.QuietZoneDots, last.LeftDot + last.WidthDots);
        // Each digit adds 18 dots. A pair has four wide (6) and six narrow (2) elements, which
        // gives 24 + 12 = 36 dots for two digits.
        Assert.Equal(58 + 18 * 10, ItfBarcode.TotalDots(10));
    }

    [Fact]
    public void ItfAcceptsOnlyEvenDigitStringsAndSnapsToDots()
    {
        Assert.True(ItfBarcode.IsValid("438858"));
        // Refuses empty input, odd lengths, letters, spaces, and digits outside ASCII 0 to 9.
        Assert.All(new[] { "", "4", "12345", "12a4", "12 4", "١٢" }, value => Assert.False(ItfBarcode.IsValid(value)));
        Assert.Equal(3.0f, ItfBarcode.Snap(3.06f));
        // A value halfway between 0 and 0.125 ends at 0.125, not 0.
        Assert.Equal(0.125f, ItfBarcode.Snap(0.0625f));
    }

    [Fact]
    public void ValidateRefusesMissingOrOutOfRangeFields()
    {
        var sample = LabelSpec.Sample;
        Assert.Null(LabelSpec.Validate(sample));
        // Moving the logo keeps the sample valid, so only the refused cases below fail.
        Assert.Null(LabelSpec.Validate(sample with { Logo = sample.Logo with { XMm = 18, YMm = 21.25f } }));
        // Each design is keyed by record value. An indexer initializer with a repeated key would
        // overwrite the earlier entry silently and drop that case.
        var refused = new Dictionary<LabelDesign, string>
        {
            [sample with { Barcode = sample.Barcode with { Value = null! } }] = "The label is missing required fields.",
            [sample with { Logo = sample.Logo with { Image = new LogoSource("png", null!) } }] = "The label is missing required fields.",
            [sample with { Logo = sample.Logo with { WidthMm = 0.05f } }] = "Enter valid positions and dimensions for the logo.",
            [sample with { Description = sample.Description with { YMm = -1 } }] = "Enter valid positions, dimensions and type size for the description.",
            [sample with { Price = sample.Price with { XMm = 40, WidthMm = 40 } }] = "Enter valid positions, dimensions and type size for the price.",
            [sample with { Details = sample.Details with { SizePt = 49 } }] = "Enter valid positions, dimensions and type size for the stock details.",
            [sample with { Price = sample.Price with { Text = new string('9', 501) } }] = "Keep the price to 500 characters or fewer.",
            [sample with { Barcode = sample.Barcode with { HeightMm = 0.12f } }] = "Enter a valid barcode position and a height of at least 0.125 mm.",
            [sample with { Barcode = sample.Barcode with { XMm = float.NaN } }] = "Enter a valid barcode position and a height of at least 0.125 mm.",
        };
        // Validate returns null when a design passes, and otherwise the message for the failing
        // field.
        foreach (var (design, message) in refused)
            Assert.Equal(message, LabelSpec.Validate(design));
    }

    private static string DataUrl(string mime, byte[] bytes) => $"data:{mime};base64,{Convert.ToBase64String(bytes)}";

    private static byte[] Raster(SKEncodedImageFormat format, int width = 200, int height = 100)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Red);
        // Encodes at quality 90, a setting used by the lossy formats.
        using var data = bitmap.Encode(format, 90);
        return data.ToArray();
    }

    private const string Svg = """<svg xmlns="http://www.w3.org/2000/svg" width="40" height="10"><rect width="40" height="10"/></svg>""";

    [Fact]
    public void LogoLoadsTheNamedFormatsOnly()
    {
        var png = Raster(SKEncodedImageFormat.Png);
        Assert.All(new[]
        {
            new LogoSource("png", DataUrl("image/png", png)),
            new LogoSource("jpeg", DataUrl("image/jpeg", Raster(SKEncodedImageFormat.Jpeg))),
            new LogoSource("svg", DataUrl("image/svg+xml", System.Text.Encoding.UTF8.GetBytes(Svg))),
        }, source =>
        {
            using var artwork = LogoArtwork.Load(source);
            Assert.NotNull(artwork);
        });

        // The buffer starts with real PNG bytes, so only its size, one byte over MaxBytes, makes
        // it fail.
        var oversized = new byte[LogoArtwork.MaxBytes + 1];
        png.CopyTo(oversized, 0);
        // Refused: an unsupported format, PNG bytes labelled as JPEG, an oversized file, bad
        // base64, base64 with no data URL prefix, truncated SVG, and SVG without the SVG
        // namespace.
        Assert.All(new[]
        {
            new LogoSource("gif", DataUrl("image/gif", png)),
            new LogoSource("jpeg", DataUrl("image/jpeg", png)),
            new LogoSource("png", DataUrl("image/png", oversized)),
            new LogoSource("png", "data:image/png;base64,not base64!"),
            new LogoSource("png", Convert.ToBase64String(png)),
            new LogoSource("svg", DataUrl("image/svg+xml", "<svg xmlns=\"http://www.w3.org/2000/svg\""u8.ToArray())),
            new LogoSource("svg", DataUrl("image/svg+xml", """<svg width="40" height="10"/>"""u8.ToArray())),
        }, source => Assert.Null(LogoArtwork.Load(source)));
    }

    [Fact]
    public void LogoIsDrawnFittedAndCentred()
    {
        using var artwork = LogoArtwork.Load(new LogoSource("png", DataUrl("image/png", Raster(SKEncodedImageFormat.Png))))!;
        using var surface = SKSurface.Create(new SKImageInfo(120, 120));
        // The 200 x 100 image fits the 100 x 100 box at half scale, giving 100 x 50, and is
        // centred vertically: 10 + (100 - 50) / 2 = 35.
        Assert.Equal(SKRect.Create(10, 35, 100, 50), artwork.Draw(surface.Canvas, SKRect.Create(10, 10, 100, 100)));
    }
}
