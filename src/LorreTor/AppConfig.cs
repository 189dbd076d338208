/*
 * Holds the companion's settings (per-job printers and print settings, drawer kick sequence, local
 * API, hotkey) and stores them as indented JSON under the local application data folder. Load
 * reads that file or falls back to defaults, and Save writes every public instance property back.
 * Job types are matched case-insensitively, with "report" and "reports" treated alike.
 * GetKickBytes turns the free-form KickSequence text into bytes, and GetKickBytesPreview formats
 * them for display.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorreTor;

public class AppConfig
{
    /// <summary>
    /// Static, so it is not written to config.json. Each entry pairs a display name with a hex
    /// string in the space-separated form that GetKickBytes handles in its final branch.
    /// </summary>
    public static readonly Dictionary<string, (string Name, string Hex)> Presets = new()
    {
        ["pin2"] = ("Pin 2 — standard (most common)", "1B 70 00 19 19"),
        ["pin2med"] = ("Pin 2 — medium pulse", "1B 70 00 32 32"),
        ["pin2long"] = ("Pin 2 — long pulse", "1B 70 00 64 64"),
        ["pin5"] = ("Pin 5 — standard", "1B 70 01 19 19"),
        ["bel"] = ("BEL (older printers)", "07"),
        ["custom"] = ("Custom sequence", ""),
    };

    public string PrinterName { get; set; } = null;

    // --- Per-job printer selection (null/empty = not set) ---
    public string ReceiptPrinter { get; set; } = null;
    /// <summary>
    /// GetPrinterForJobType turns an empty string in any of these into null, so callers see a
    /// single "not set" value. An unknown or null job type also gives null.
    /// </summary>
    public string ContractPrinter { get; set; } = null;
    public string StockLabelPrinter { get; set; } = null;
    public string JewelLabelPrinter { get; set; } = null;
    public string ReportsPrinter { get; set; } = null;

    // The hex/bytes to send to open the drawer
    public string KickSequence { get; set; } = "1B 70 00 19 19";

    // Which preset the user selected
    public string Preset { get; set; } = "pin2";   // pin2 | pin2med | pin2long | pin5 | bel | custom

    public bool ApiEnabled { get; set; } = true;
    public int ApiPort { get; set; } = 9100;
    // Web pages (scheme://host[:port], e.g. the till's address) that may call the local API from a browser.
    public List<string> AllowedOrigins { get; set; } = new();
    public bool HotkeyEnabled { get; set; } = true;
    public bool CashDrawerEnabled { get; set; } = true;  // controls whether drawer kicks are sent at all
    public string HotkeyKey { get; set; } = "F10";

    // --- Companion manages per-job-type print settings ---
    public PrintSettings ReceiptSettings { get; set; } = PrintSettings.DefaultFor("receipt");
    /// <summary>
    /// GetSettingsForJobType returns these same instances, so changes made through it are kept by
    /// Save. An unknown or null job type instead gets a new PrintSettings that is never stored.
    /// </summary>
    public PrintSettings ContractSettings { get; set; } = PrintSettings.DefaultFor("contract");
    public PrintSettings StockLabelSettings { get; set; } = PrintSettings.DefaultFor("stocklabel");
    public PrintSettings JewelLabelSettings { get; set; } = PrintSettings.DefaultFor("jewellabel");
    public PrintSettings ReportsSettings { get; set; } = PrintSettings.DefaultFor("report");

    // Helper to get settings by job type (handles aliases)
    public PrintSettings GetSettingsForJobType(string jobType) =>
        jobType?.ToLowerInvariant() switch
        {
            "receipt" => ReceiptSettings,
            "contract" => ContractSettings,
            "stocklabel" => StockLabelSettings,
            "jewellabel" => JewelLabelSettings,
            "report" or "reports" => ReportsSettings,
            _ => new PrintSettings() // Fallback
        };

    // --- Per-job printer lookup ---
    /// <summary>
    /// Returns the configured printer for a specific job type, or null if not set.
    /// </summary>
    public string GetPrinterForJobType(string jobType) =>
        jobType?.ToLowerInvariant() switch
        {
            "receipt" => string.IsNullOrEmpty(ReceiptPrinter) ? null : ReceiptPrinter,
            "contract" => string.IsNullOrEmpty(ContractPrinter) ? null : ContractPrinter,
            "stocklabel" => string.IsNullOrEmpty(StockLabelPrinter) ? null : StockLabelPrinter,
            "jewellabel" => string.IsNullOrEmpty(JewelLabelPrinter) ? null : JewelLabelPrinter,
            "report" or "reports" => string.IsNullOrEmpty(ReportsPrinter) ? null : ReportsPrinter,
            _ => null
        };

    /// <summary>
    /// Both Load and Save use this path. Save creates the "TillPopper" folder first because
    /// File.WriteAllText does not create directories.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "TillPopper", "config.json");

    // Parse the flexible kick sequence into bytes (this is what gets printed)
    public byte[] GetKickBytes()
    {
        var seq = KickSequence.Trim();
        if (string.IsNullOrEmpty(seq)) throw new FormatException("Kick sequence cannot be empty.");

        // Escaped hex (most flexible): "\x1B\x70\x00\x19\x19"
        if (seq.Contains("\\x", StringComparison.OrdinalIgnoreCase))
        {
            // Formats are tried in a fixed order, and the first one whose marker appears wins. In
            // this form each \x needs exactly two hex digits, so "\x1B\x70" gives 0x1B and 0x70.
            var matches = Regex.Matches(seq, @"\\[xX]([0-9a-fA-F]{2})");
            if (matches.Count == 0) throw new FormatException("Escaped hex format should be like \\x1B\\x70\\x00");
            return matches.Select(m => Convert.ToByte(m.Groups[1].Value, 16)).ToArray();
        }

        // Custom byte list: "27, 112, 0, 25, 25" (comma-separated decimals)
        if (seq.Contains(',') && !seq.Contains("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Input is only read as decimal when every part parses as a byte (0–255). "27, 112"
            // gives 27 and 112, while "1B, 70" fails here and falls through to the plain-hex path,
            // which strips the comma and yields 0x1B and 0x70.
            var parts = seq.Split(',', StringSplitOptions.TrimEntries);
            if (parts.All(p => byte.TryParse(p, out _)))
            {
                return parts.Select(p => byte.Parse(p)).ToArray();
            }
        }

        // VB6 style hex: "&h1B&h70&h00"
        if (seq.Contains("&h", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the \x form, this accepts one or two digits, so "&h7&h1B" gives 0x07 and
            // 0x1B.
            var matches = Regex.Matches(seq, @"&[hH]([0-9a-fA-F]{1,2})");
            if (matches.Count == 0) throw new FormatException("VB hex format should be like &h1B&h70&h00");
            return matches.Select(m => Convert.ToByte(m.Groups[1].Value, 16)).ToArray();
        }

        // C-style hex: "0x1B,0x70,0x00" (comma-separated)
        if (seq.Contains("0x", StringComparison.OrdinalIgnoreCase))
        {
            var matches = Regex.Matches(seq, @"0[xX]([0-9a-fA-F]{1,2})");
            if (matches.Count == 0) throw new FormatException("0x-prefixed format should be like 0x1B,0x70,0x00");
            return matches.Select(m => Convert.ToByte(m.Groups[1].Value, 16)).ToArray();
        }

        // Classic space-separated hex or no separators: "1B 70 00 19 19"
        var cleaned = seq.Replace(" ", "").Replace("-", "").Replace(",", "");
        // Spaces, dashes and commas are removed, so "1B-70 00" and "1B7000" both give three bytes.
        // An odd count such as "1B 7" is rejected before any byte is converted.
        if (cleaned.Length % 2 != 0 || cleaned.Length == 0)
            throw new FormatException("Hex must have an even number of characters (e.g. 1B 70 00 19 19).");

        if (!Regex.IsMatch(cleaned, @"^[0-9a-fA-F]+$"))
            throw new FormatException("Invalid characters in hex string. Use 0-9 and A-F only.");

        var bytes = new byte[cleaned.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(cleaned.Substring(i * 2, 2), 16);

        return bytes;
    }

    // For showing the user what the sequence is
    public string GetKickBytesPreview()
    {
        // Any FormatException from GetKickBytes reaches the caller. For "1B 70" the result is "2
        // bytes: 1B 70  (27, 112)".
        var bytes = GetKickBytes();
        var hex = string.Join(" ", bytes.Select(b => b.ToString("X2")));
        var dec = string.Join(", ", bytes.Select(b => b.ToString()));
        return $"{bytes.Length} bytes: {hex}  ({dec})";
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json);
    }

    public static AppConfig Load()
    {
        // Any failure while reading or parsing, such as malformed JSON, is caught and defaults are
        // returned, so Load does not throw for a damaged file. A JSON null literal also yields
        // defaults.
        try
        {
            if (File.Exists(ConfigPath))
            {
                string json = File.ReadAllText(ConfigPath);
                var cfg = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                // Migration: if old KickSequenceHex was used, copy it
                if (cfg.KickSequence == "1B 70 00 19 19")
                {
                    // The raw JSON is re-parsed only when KickSequence still equals its default.
                    // In that case a non-empty "KickSequenceHex" string replaces it, and a
                    // sequence the user has changed is left alone.
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("KickSequenceHex", out var oldVal))
                    {
                        var oldHex = oldVal.GetString();
                        if (!string.IsNullOrEmpty(oldHex)) cfg.KickSequence = oldHex;
                    }
                }
                return cfg;
            }
        }
        catch { }
        return new AppConfig();
    }
}
