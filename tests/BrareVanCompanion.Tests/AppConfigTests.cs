/*
 * Checks AppConfig's kick sequence parsing and its settings file. The first theory writes the same
 * five bytes in each accepted notation and compares the dashed hex from BitConverter. The second
 * checks that each malformed notation throws FormatException with its own message. The last test
 * points XDG_DATA_HOME at a temporary folder, so Load and Save work on a throwaway file, and
 * restores it afterwards.
 */
using LorreTor;

namespace BrareVanCompanion.Tests;

public class AppConfigTests
{
    /// <summary>
    /// Every notation must give the same five bytes, including lower case with stray spaces and
    /// dashes; BitConverter.ToString writes them as upper-case hex joined by dashes.
    /// </summary>
    [Theory]
    [InlineData("1B 70 00 19 19", "1B-70-00-19-19")]
    [InlineData("\\x1B\\x70\\x00\\x19\\x19", "1B-70-00-19-19")]
    [InlineData("27, 112, 0, 25, 25", "1B-70-00-19-19")]
    [InlineData("&h1B&h70&h0&h19&h19", "1B-70-00-19-19")]
    [InlineData("0x1B,0x70,0x00,0x19,0x19", "1B-70-00-19-19")]
    [InlineData("  1b7000-1919 ", "1B-70-00-19-19")]
    // A decimal list with a part over 255 is read as plain hex once its commas are gone.
    [InlineData("27, 3000", "27-30-00")]
    public void KickSequenceFormatsGiveTheirBytes(string sequence, string bytes) =>
        Assert.Equal(bytes, BitConverter.ToString(new AppConfig { KickSequence = sequence }.GetKickBytes()));

    /// <summary>
    /// Each error message matches the notation the sequence is written in, and an empty string
    /// fails before any notation is tried.
    /// </summary>
    [Theory]
    [InlineData("", "Kick sequence cannot be empty.")]
    [InlineData("1B 7", "Hex must have an even number of characters (e.g. 1B 70 00 19 19).")]
    [InlineData("1B 7G", "Invalid characters in hex string. Use 0-9 and A-F only.")]
    [InlineData("\\x1", "Escaped hex format should be like \\x1B\\x70\\x00")]
    [InlineData("&hZZ", "VB hex format should be like &h1B&h70&h00")]
    [InlineData("0xZZ", "0x-prefixed format should be like 0x1B,0x70,0x00")]
    public void BadKickSequencesSayWhatIsWrong(string sequence, string message) =>
        Assert.Equal(message, Assert.Throws<FormatException>(() => new AppConfig { KickSequence = sequence }.GetKickBytesPreview()).Message);

    /// <summary>
    /// The preview gives the byte count, the bytes in hex, then the same bytes in decimal, e.g. 50
    /// is shown as 32 in the hex part.
    /// </summary>
    [Fact]
    public void PreviewShowsHexAndDecimal() =>
        Assert.Equal("5 bytes: 1B 70 00 32 32  (27, 112, 0, 50, 50)", new AppConfig { KickSequence = "27,112,0,50,50" }.GetKickBytesPreview());

    [Fact]
    public void SettingsAreSavedAndFoundAgainWithTheOldKeyMigrated()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        // The previous value is kept so the finally block can restore it for other tests.
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            var file = Path.Combine(home, "TillPopper", "config.json");
            // With no file yet, Load returns the defaults, such as port 9100.
            Assert.Equal(9100, AppConfig.Load().ApiPort);

            var saved = new AppConfig { PrinterName = "Till", ContractPrinter = "Office", ApiPort = 9200, Preset = "custom", KickSequence = "07" };
            saved.ReportsSettings.MarginTopMm = 20;
            saved.Save();
            var loaded = AppConfig.Load();
            // A contract job resolves to ContractPrinter and a reports job to ReportsSettings, so
            // both per-type lookups survive the save and load.
            Assert.Equal(("Till", "Office", 9200, "custom", "07", 20d),
                (loaded.PrinterName, loaded.GetPrinterForJobType("contract"), loaded.ApiPort, loaded.Preset, loaded.KickSequence, loaded.GetSettingsForJobType("reports").MarginTopMm));

            // A file with only the old KickSequenceHex key has its value carried into
            // KickSequence.
            File.WriteAllText(file, """{ "PrinterName": "Till", "KickSequenceHex": "1B 70 01 19 19" }""");
            Assert.Equal("1B 70 01 19 19", AppConfig.Load().KickSequence);
            // When both keys are present, the newer KickSequence key wins.
            File.WriteAllText(file, """{ "KickSequence": "07", "KickSequenceHex": "1B 70 01 19 19" }""");
            Assert.Equal("07", AppConfig.Load().KickSequence);

            // A JSON null and broken JSON both fall back to the default kick sequence instead of
            // throwing.
            foreach (var unreadable in new[] { "null", "{ not json" })
            {
                File.WriteAllText(file, unreadable);
                Assert.Equal("1B 70 00 19 19", AppConfig.Load().KickSequence);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(home, recursive: true);
        }
    }
}
