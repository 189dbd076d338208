/*
 * Tests the page placement arithmetic used for printing.
 * PdfPrintHelper.CalculateAdjustedDrawRectangle scales a source size into a target rectangle by
 * fit, actual or shrink mode, with optional centring. ContractPdfPrinter.Layout places a page
 * inside the margins within a device's printable area, and throws ContractPrintException for
 * layouts that cannot print.
 */
using LorreTor;

namespace BrareVanCompanion.Tests;

public class LayoutTests
{
    private static readonly RectangleF Target = new(10, 20, 400, 600);

    /// <summary>
    /// Fit on A4 scales by 400 / 826 ≈ 0.4843, giving a height of 1169 × 0.4843 ≈ 566.1. Fit also
    /// enlarges, so 200 x 100 becomes 400 x 200. Centred actual size gives x = 10 + (400 - 200) / 2
    /// = 110 and y = 20 + (600 - 100) / 2 = 270.
    /// </summary>
    [Theory]
    // An A4-sized source (826 x 1169) and a small one (200 x 100) in a 400 x 600 target.
    [InlineData("fit", false, false, 826f, 1169f, 10f, 20f, 400f, 566.1f)]
    [InlineData("fit", false, false, 200f, 100f, 10f, 20f, 400f, 200f)]
    [InlineData("actual", false, false, 826f, 1169f, 10f, 20f, 826f, 1169f)]
    [InlineData("shrink", false, false, 200f, 100f, 10f, 20f, 200f, 100f)]
    [InlineData("shrink", false, false, 826f, 1169f, 10f, 20f, 400f, 566.1f)]
    [InlineData("actual", true, true, 200f, 100f, 110f, 270f, 200f, 100f)]
    [InlineData("fit", true, true, 826f, 1169f, 10f, 36.95f, 400f, 566.1f)]
    public void AdjustedRectangleScalesAndCentres(string mode, bool centreX, bool centreY, float width, float height, float x, float y, float drawnWidth, float drawnHeight)
    {
        var settings = new PrintSettings { ScaleMode = mode, CenterHorizontal = centreX, CenterVertical = centreY };
        var drawn = PdfPrintHelper.CalculateAdjustedDrawRectangle(new SizeF(width, height), Target, settings);
        // Allows 0.05 for the rounding in the expected values.
        Assert.Equal([x, y, drawnWidth, drawnHeight], new[] { drawn.X, drawn.Y, drawn.Width, drawn.Height }, (a, b) => Math.Abs(a - b) < 0.05f);
    }

    [Fact]
    public void ShrinkOnlyOverridesFitAndActual()
    {
        var small = new SizeF(200, 100);
        // With shrinkOnly, a source smaller than the target keeps its own size under both modes.
        foreach (var mode in new[] { "fit", "actual" })
            Assert.Equal(new RectangleF(10, 20, 200, 100),
                PdfPrintHelper.CalculateAdjustedDrawRectangle(small, Target, new PrintSettings { ScaleMode = mode }, shrinkOnly: true));
    }

    private static readonly ContractPrintDevice.Geometry A4At300Dpi =
        new(new SizeF(826.67f, 1169.33f), new RectangleF(16.67f, 16.67f, 793.33f, 1136f), 300, 300);

    [Fact]
    public void ContractLayoutUsesTheMarginsInsideThePrintableArea()
    {
        // A 25.4 mm margin is one inch, or 100 units.
        var settings = new PrintSettings { ScaleMode = "fit", MarginLeftMm = 25.4, MarginTopMm = 25.4 };
        var drawn = ContractPdfPrinter.Layout(new SizeF(595, 842), A4At300Dpi, settings, letter: false);
        // The margin box starts 100 units in and is drawn from the printable area's corner.
        Assert.Equal(83.33f, drawn.X, 0.01f);
        Assert.Equal(83.33f, drawn.Y, 0.01f);
        // The width is the margin box clipped to the printable area's right edge.
        Assert.Equal(810f, drawn.Right + A4At300Dpi.Printable.X, 0.01f);

        // On Letter the page is only ever shrunk, even with Actual Size.
        var letter = ContractPdfPrinter.Layout(new SizeF(595, 842), A4At300Dpi, new PrintSettings { ScaleMode = "actual" }, letter: true);
        Assert.True(letter.Height <= A4At300Dpi.Printable.Height + 0.01f);
        // 595 × 100 / 72 ≈ 826.4 is the page at actual size. Letter layout must come out smaller
        // than that.
        Assert.True(letter.Width < 595 * 100f / 72f);
    }

    /// <summary>
    /// The cases are: margins wider than the paper, actual size wider than the printable area, a
    /// zero width, and a page scaled too small to print.
    /// </summary>
    [Theory]
    [InlineData("fit", 600.0, 595f, 842f, "The configured margins leave no space on the printer's paper.")]
    [InlineData("actual", 0.0, 700f, 842f, "Actual Size would cut off the page. Choose Fit to page or Shrink only for contracts.")]
    [InlineData("fit", 0.0, 0f, 842f, "A page in the PDF has an invalid size.")]
    [InlineData("actual", 0.0, 0.1f, 100f, "The contract page would be too small to print within the configured margins.")]
    public void ContractLayoutRefusesWhatCannotPrint(string mode, double margin, float width, float height, string message)
    {
        // The margin is applied to both sides, so 600 mm per side leaves no width at all.
        var settings = new PrintSettings { ScaleMode = mode, MarginLeftMm = margin, MarginRightMm = margin };
        var refused = Assert.Throws<ContractPrintException>(() => ContractPdfPrinter.Layout(new SizeF(width, height), A4At300Dpi, settings, letter: false));
        Assert.Equal(message, refused.Message);
        // Every layout refusal still allows saving the original and is never marked uncertain.
        Assert.True(refused.CanSaveOriginal);
        Assert.False(refused.Uncertain);
    }
}
