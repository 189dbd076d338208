/*
 * Runs the companion's local HTTP API end to end. Each test gets its own ApiServer on a localhost
 * port that was free at construction; InitializeAsync starts it, DisposeAsync stops it, and an
 * HttpClient talks to it. The server's two callbacks record into _status and _notices, so tests
 * can check what the tray would be told. Tests change _config while the server runs, and the
 * assertions show each request reading the current settings. The tests cover status and help
 * pages, the CORS preflight, drawer and print refusals, contract failures with and without a
 * savable original, and the label designer routes.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using BrareVan.LabelDesigner;
using LorreTor;

namespace BrareVanCompanion.Tests;

/// <summary>The local API as MainForm builds it: a live ApiServer on a free localhost port.</summary>
public sealed class ApiServerTests : IAsyncLifetime
{
    /// <summary>
    /// FreePort runs during field initialisation, so the port is fixed before the constructor
    /// builds the server and client from _config.
    /// </summary>
    private readonly AppConfig _config = new() { ApiPort = FreePort() };
    /// <summary>
    /// Filled by the server's status callback. Tests compare the whole list in order, so it must
    /// hold exactly the status lines the requests produced.
    /// </summary>
    private readonly List<(string Message, bool IsError)> _status = [];
    private readonly List<ContractPrintNotice> _notices = [];
    private readonly ApiServer _server;
    private readonly HttpClient _client;

    public ApiServerTests()
    {
        // _notices.Add is passed as a method group, so each ContractPrintNotice the server raises
        // is appended unchanged.
        _server = new ApiServer(_config, (message, isError) => _status.Add((message, isError)), _notices.Add);
        // The base address uses the port the server was configured with, so relative paths such as
        // /api/status reach it.
        _client = new HttpClient { BaseAddress = new Uri($"http://localhost:{_config.ApiPort}") };
    }

    public Task InitializeAsync() => _server.StartAsync();

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.StopAsync();
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port. The listener is stopped at
    /// once so the server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Builds a real PDF holding the given number of sample labels, so print requests carry valid
    /// base64 PDF data.
    /// </summary>
    internal static byte[] LabelPdf(int labels)
    {
        using var renderer = new LabelRenderer();
        return renderer.ExportPdf(Enumerable.Repeat(LabelSpec.Sample, labels).ToArray()).Pdf;
    }

    /// <summary>
    /// The body is read as JSON whatever the status code, so error responses still yield their
    /// error fields.
    /// </summary>
    private async Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object body)
    {
        using var response = await _client.PostAsJsonAsync(path, body);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    /// <summary>
    /// GetFromJsonAsync throws on a status outside 2xx, so Get is only used for routes that answer
    /// with success.
    /// </summary>
    private async Task<JsonElement> Get(string path) => await _client.GetFromJsonAsync<JsonElement>(path);

    [Fact]
    public async Task StatusHelpAndPreflightAnswer()
    {
        // Only ReceiptPrinter is set, so the status field 'printer' still shows its unconfigured
        // text, while the print help lists Till under receipt and '(none)' under contract.
        _config.ReceiptPrinter = "Till";
        var status = await Get("/api/status");
        Assert.Equal("1.2.6", status.GetProperty("version").GetString());
        Assert.Equal("(not configured)", status.GetProperty("printer").GetString());

        var drawerHelp = await Get("/api/open-drawer");
        Assert.Equal("POST /api/open-drawer", drawerHelp.GetProperty("howToUse").GetString());
        Assert.Contains($"localhost:{_config.ApiPort}/api/open-drawer", drawerHelp.GetProperty("example").GetString());

        var printHelp = await Get("/api/print");
        Assert.Equal("Till", printHelp.GetProperty("jobTypes").GetProperty("receipt").GetString());
        Assert.Equal("(none)", printHelp.GetProperty("jobTypes").GetProperty("contract").GetString());

        // The origin is added to the live config. The preflight is then answered with 204, the
        // same origin echoed back, and private network access allowed.
        _config.AllowedOrigins.Add("https://till.example");
        HttpRequestMessage FromPage(HttpMethod method, string path, string origin) =>
            new(method, path) { Headers = { { "Origin", origin } } };
        using var preflight = await _client.SendAsync(FromPage(HttpMethod.Options, "/api/print", "https://till.example"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("https://till.example", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET, POST, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("true", preflight.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

        // Any other page is refused before the drawer is tried.
        _config.PrinterName = "Till";
        using var otherPage = await _client.SendAsync(FromPage(HttpMethod.Post, "/api/open-drawer", "https://other.example"));
        Assert.Equal(HttpStatusCode.Forbidden, otherPage.StatusCode);
        Assert.Empty(_status);
    }

    [Fact]
    public async Task DrawerRequestsAreRefusedWhenDisabledOrWithoutPrinter()
    {
        _config.PrinterName = "Till";
        // With a printer set but the drawer disabled, the 400 names the disabled drawer.
        _config.CashDrawerEnabled = false;
        var disabled = await Post("/api/open-drawer", new { });
        Assert.Equal(HttpStatusCode.BadRequest, disabled.Status);
        Assert.Equal("Cash drawer is disabled in BrareVan Companion settings", disabled.Body.GetProperty("error").GetString());

        _config.CashDrawerEnabled = true;
        // Once the drawer is enabled, a missing printer is the next refusal.
        _config.PrinterName = null;
        var noPrinter = await Post("/api/open-drawer", new { });
        Assert.Equal(HttpStatusCode.BadRequest, noPrinter.Status);
        Assert.Equal("No printer configured", noPrinter.Body.GetProperty("error").GetString());

        // Each refusal also reaches the status callback, marked as an error and prefixed with
        // 'API: '.
        Assert.Equal([("API: Cash drawer is disabled", true), ("API: No printer configured", true)], _status);
    }

    [Fact]
    public async Task PrintRequestsAreRefusedWithoutUsablePdfOrPrinter()
    {
        _config.ReceiptPrinter = "Till";
        // A missing pdf field is refused without a status line, so _status below holds only the
        // two later refusals.
        var missing = await Post("/api/print", new { type = "receipt" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.Status);
        Assert.Equal("Missing 'pdf' field (base64-encoded PDF)", missing.Body.GetProperty("error").GetString());

        var invalid = await Post("/api/print", new { type = "receipt", pdf = "not base64" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.Status);
        Assert.Equal("Invalid base64 PDF data", invalid.Body.GetProperty("error").GetString());

        // The PDF is valid, so this refusal comes from the printer lookup, because no printer is
        // configured for that job type.
        var noPrinter = await Post("/api/print", new { type = "jewellabel", pdf = Convert.ToBase64String(LabelPdf(1)) });
        Assert.Equal(HttpStatusCode.BadRequest, noPrinter.Status);
        Assert.Equal("No printer configured for job type 'jewellabel'", noPrinter.Body.GetProperty("error").GetString());

        Assert.Equal(
            [("API: Invalid base64 PDF data", true), ("API: No printer configured for 'jewellabel'", true)],
            _status);

        // Without a type the default printer takes the job; printing itself needs Windows, so here
        // it fails past the printer lookup.
        _config.PrinterName = "Till";
        var untyped = await Post("/api/print", new { pdf = Convert.ToBase64String(LabelPdf(1)) });
        Assert.Equal(HttpStatusCode.InternalServerError, untyped.Status);
    }

    [Fact]
    public async Task ContractWithoutPrinterKeepsTheOriginalForSaving()
    {
        // Two labels make a valid two-page PDF, so the only reason left for failure is the missing
        // contract printer.
        var pdf = LabelPdf(2);
        var (status, body) = await Post("/api/print", new { type = "contract", pdf = Convert.ToBase64String(pdf) });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("failed", body.GetProperty("status").GetString());
        Assert.True(body.GetProperty("saveAvailable").GetBoolean());
        Assert.Contains("Select a printer for Contracts", body.GetProperty("error").GetString());
        Assert.Contains("Save original PDF", body.GetProperty("error").GetString());
        // The failure reaches _notices with the original bytes, which is what lets the failed
        // contracts list offer saving; saveAvailable in the reply agrees.
        var notice = Assert.Single(_notices);
        Assert.False(notice.Warning);
        Assert.Equal(pdf, notice.OriginalPdf);
        Assert.Equal("Couldn't send this contract. Select a printer for Contracts in BrareVan Companion.", notice.Message);
    }

    [Fact]
    public async Task ContractThatIsNotAPdfCannotBeSaved()
    {
        _config.ContractPrinter = "Office";
        // The u8 literal encodes to valid base64 that is not a PDF, so the request passes the
        // base64 check and fails when the PDF is opened.
        var (status, body) = await Post("/api/print", new { type = "contract", pdf = Convert.ToBase64String("not a PDF"u8.ToArray()) });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.False(body.GetProperty("saveAvailable").GetBoolean());
        var notice = Assert.Single(_notices);
        // The bytes could not be opened, so OriginalPdf stays null, nothing can be saved, and
        // saveAvailable is false to match.
        Assert.Null(notice.OriginalPdf);
        Assert.Equal("Couldn't send this contract to Office. The data received could not be opened as a PDF.", notice.Message);
    }

    [Fact]
    public async Task LabelApiGivesSamplePreviewAndPdf()
    {
        var label = await Get("/label-designer/api/label");
        // The reported batch limit of 20 is the bound that the batch sizes in the next test sit on
        // either side of.
        Assert.Equal(20, label.GetProperty("maxBatchSize").GetInt32());
        Assert.Equal(1_000_000, label.GetProperty("maxDataUrlBytes").GetInt32());
        Assert.Equal("438858", label.GetProperty("sample").GetProperty("barcode").GetProperty("value").GetString());
        _config.StockLabelPrinter = "Labels";
        // The destination follows StockLabelPrinter as it is changed while the server runs.
        Assert.Equal("Labels", (await Get("/label-designer/api/destination")).GetProperty("printer").GetString());

        var preview = await Post("/label-designer/api/preview", LabelSpec.Sample);
        Assert.Equal(HttpStatusCode.OK, preview.Status);
        using (var image = SkiaSharp.SKBitmap.Decode(Convert.FromBase64String(preview.Body.GetProperty("png").GetString()!)))
            Assert.Equal((567, 318), (image.Width, image.Height));
        Assert.DoesNotContain(preview.Body.GetProperty("issues").EnumerateArray(), issue => issue.GetProperty("blocksExport").GetBoolean());
        Assert.Equal(2f, preview.Body.GetProperty("barcodeBounds").GetProperty("xMm").GetSingle());

        using var pdf = await _client.PostAsJsonAsync("/label-designer/api/pdf", new[] { LabelSpec.Sample, LabelSpec.Sample });
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        using var document = PdfiumPrinter.PdfDocument.Load(await pdf.Content.ReadAsStreamAsync());
        Assert.Equal(2, document.PageCount);
        // PDF page sizes are in points, so a 50 × 28 mm label is expected as mm × 72 / 25.4, about
        // 141.7 × 79.4, within 0.01.
        Assert.Equal(50f * 72f / 25.4f, document.PageSizes[1].Width, 0.01f);
        Assert.Equal(28f * 72f / 25.4f, document.PageSizes[1].Height, 0.01f);
    }

    [Fact]
    public async Task LabelApiRefusesInvalidDesignsAndBatches()
    {
        // A price type size of zero fails validation and gives a single message about the price.
        var invalid = await Post("/label-designer/api/preview", LabelSpec.Sample with { Price = LabelSpec.Sample.Price with { SizePt = 0 } });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.Status);
        Assert.Equal("Enter valid positions, dimensions and type size for the price.", invalid.Body.GetProperty("error").GetString());

        // 0 and 21 are the nearest counts outside 1 to 20 on each side.
        foreach (var size in new[] { 0, 21 })
        {
            var batch = await Post("/label-designer/api/pdf", Enumerable.Repeat(LabelSpec.Sample, size));
            Assert.Equal(HttpStatusCode.BadRequest, batch.Status);
            Assert.Equal("Choose between 1 and 20 labels.", batch.Body.GetProperty("error").GetString());
        }

        // Label 2 fails validation, so nothing is rendered.
        var refused = await Post("/label-designer/api/pdf", new[]
        {
            LabelSpec.Sample,
            LabelSpec.Sample with { Barcode = LabelSpec.Sample.Barcode with { Value = "42", HeightMm = 0.1f } },
        });
        // Positions count from one and each issue carries the barcode value, so the refused label
        // is reported as 2 with value 42.
        var issue = Assert.Single(refused.Body.GetProperty("issues").EnumerateArray());
        Assert.Equal((2, "42"), (issue.GetProperty("position").GetInt32(), issue.GetProperty("barcode").GetString()));

        // Label 3 is valid but renders with blocking issues: an odd barcode and no price.
        var blocked = await Post("/label-designer/api/pdf", new[]
        {
            LabelSpec.Sample,
            LabelSpec.Sample,
            LabelSpec.Sample with { Barcode = LabelSpec.Sample.Barcode with { Value = "12345" }, Price = LabelSpec.Sample.Price with { Text = " " } },
        });
        Assert.Equal(HttpStatusCode.BadRequest, blocked.Status);
        // Both blocking issues for label 3 are listed, and their order is asserted too, each
        // prefixed with the position and barcode.
        Assert.Equal(
            ["3 12345 Enter the price.", "3 12345 Interleaved 2 of 5 needs an even number of digits (0–9)."],
            blocked.Body.GetProperty("issues").EnumerateArray()
                .Select(item => $"{item.GetProperty("position")} {item.GetProperty("barcode")} {item.GetProperty("message")}"));
    }

    [Fact]
    public async Task LabelRoutesRefuseOtherHostsAndOrigins()
    {
        // Host and Origin are set only when given, so each request changes one of them from the
        // client's default localhost values.
        HttpRequestMessage Request(string? host, string? origin)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/label-designer/api/label");
            if (host is not null) request.Headers.Host = host;
            if (origin is not null) request.Headers.Add("Origin", origin);
            return request;
        }

        using var otherHost = await _client.SendAsync(Request($"example.com:{_config.ApiPort}", null));
        // A foreign Host is answered 404, as if the route did not exist, while a foreign Origin
        // with the right Host gets 403.
        Assert.Equal(HttpStatusCode.NotFound, otherHost.StatusCode);
        using var otherOrigin = await _client.SendAsync(Request(null, "http://example.com"));
        Assert.Equal(HttpStatusCode.Forbidden, otherOrigin.StatusCode);
        using var ownOrigin = await _client.SendAsync(Request(null, $"http://localhost:{_config.ApiPort}"));
        // The server's own origin is accepted, and the reply carries a Content-Security-Policy
        // that starts by limiting content to the same origin.
        Assert.Equal(HttpStatusCode.OK, ownOrigin.StatusCode);
        Assert.StartsWith("default-src 'self'", ownOrigin.Headers.GetValues("Content-Security-Policy").Single());

        // The designer page is served by the same server and refers to its script.
        using var page = await _client.GetAsync("/label-designer/");
        Assert.Contains("designer.js", await page.Content.ReadAsStringAsync());
    }
}
