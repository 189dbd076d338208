// Interleaved 2 of 5 barcode geometry, measured in printer dots.
namespace BrareVan.LabelDesigner;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class ItfBarcode
{
    // One narrow module is a whole printer dot at 203 dpi.
    public const float DotMm = 0.125F;

    // Blank quiet zone on each side of the symbol, in printer dots.
    public const int QuietZoneDots = 20;
    
    // Narrow element = 2 dots; wide = 3× narrow.
    private const int NarrowDots = 2;  // bar width in printer dots
    /// <summary>
    /// Changing either width breaks the 18 dots per digit that TotalDots assumes. Each pattern has
    /// two wide and three narrow elements.
    /// </summary>
    private const int WideDots = 6;   // 3 × narrow

    // Narrow (n) and wide (w) elements for each digit. In a digit pair the first digit sets the
    // five bars and the second the five spaces between them.
    private static readonly string[] Patterns =
    [
        "nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw",
        "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn",
    ];

    /// <summary>True for an even, non-empty, all-digit value (two digits per character).</summary>
    public static bool IsValid(string value) =>
        value.Length >= 2 && value.Length % 2 == 0 && value.All(char.IsAsciiDigit);

    /// <summary>Symbol width in printer dots, quiet zones included. Always 58 + 18·digits.</summary>
    public static int TotalDots(int digits) => QuietZoneDots * 2 + 18 + digits * 18;

    /// <summary>
    /// Every bar as its left edge and width in printer dots, quiet zones included, in
    /// left-to-right order for callers that fill or stroke.
    /// </summary>
    public static IEnumerable<(int LeftDot, int WidthDots)> Bars(string value)
    {
        var position = QuietZoneDots;
        // Start: two narrow bars, each followed by a narrow space.
        yield return (position, NarrowDots);
        position += NarrowDots + NarrowDots;
        yield return (position, NarrowDots);
        position += NarrowDots + NarrowDots;

        for (var index = 0; index < value.Length; index += 2)
        {
            // Callers must check IsValid first. An odd length or a non-digit would read past the
            // string or the table.
            var bars = Patterns[value[index] - '0'];
            var spaces = Patterns[value[index + 1] - '0'];

            for (var element = 0; element < bars.Length; element++)
            {
                var width = Dots(bars[element]);
                yield return (position, width);
                // The space after the fifth bar is included, so each digit pair advances exactly
                // 36 dots.
                position += width + Dots(spaces[element]);
            }
        }

        // Stop: wide bar + narrow space + narrow bar.
        yield return (position, WideDots);
        // The stop ends 10 dots after the last pair. With the 8-dot start, that makes the 18 fixed
        // dots counted in TotalDots.
        yield return (position + WideDots + NarrowDots, NarrowDots);
    }

    /// <summary>
    /// Rounds a millimetre measurement to the printer's dot grid — the only positions a scanner
    /// can read. Ties round away from zero.
    /// </summary>
    public static float Snap(float mm) => MathF.Round(mm / DotMm, MidpointRounding.AwayFromZero) * DotMm;

    /// <summary>
    /// Any character other than 'n' counts as wide.
    /// </summary>
    private static int Dots(char pattern) => pattern == 'n' ? NarrowDots : WideDots;
}
