/*
 * Hosts a local HTTP API for the companion app: label designer routes, opening the cash drawer,
 * listing printers and printing base64 PDFs. StartAsync builds a web application listening on
 * loopback at the configured port and registers LabelRenderer. It then maps the designer routes,
 * adds an origin-checking middleware, maps the endpoints and starts the server. StopAsync stops
 * and disposes the server. Handlers read the shared AppConfig on each request and report results
 * through two callbacks: a status line and, for contracts, a notice.
 */
using System.Drawing.Printing;
using BrareVan.LabelDesigner;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace LorreTor;

public class ApiServer
{
    /// <summary>
    /// Null until StartAsync builds the server, and null again after StopAsync.
    /// </summary>
    private WebApplication? _app;
    private readonly AppConfig _config;
    /// <summary>
    /// Receives a message and a flag. Every call here passes true for failures and false for
    /// successes.
    /// </summary>
    private readonly Action<string, bool> _onStatusUpdate;
    /// <summary>
    /// Receives contract outcomes that need the user's attention. The PDF bytes are included only
    /// when the original can be saved.
    /// </summary>
    private readonly Action<ContractPrintNotice> _onContractNotice;

    internal ApiServer(AppConfig config, Action<string, bool> onStatusUpdate, Action<ContractPrintNotice> onContractNotice)
    {
        _config = config;
        _onStatusUpdate = onStatusUpdate;
        _onContractNotice = onContractNotice;
    }

    public int Port => _config.ApiPort;
    public bool IsRunning { get; private set; }

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateBuilder(new string[0]);

        builder.WebHost.ConfigureKestrel(options =>
        {
            // Listens on loopback only, so other machines cannot reach the API.
            options.ListenLocalhost(_config.ApiPort);
        });

        // Keep the console quiet
        builder.Logging.ClearProviders();

        // Registered before Build, because services cannot be added after the application is
        // built.
        builder.Services.AddSingleton<LabelRenderer>();
        _app = builder.Build();
        LabelDesignerRoutes.Map(_app, _config);

        // CORS: a browser request is answered only for this server's own pages and the origins
        // listed in AllowedOrigins (the till); any other page is refused before the route runs.
        _app.Use(async (context, next) =>
        {
            // Requests without an Origin header skip the origin check and get no Allow-Origin
            // header.
            var origin = context.Request.Headers.Origin.ToString();
            if (origin.Length > 0)
            {
                // An origin passes if it is in AllowedOrigins, or if it exactly matches this
                // request's scheme and host, which is the case for the server's own pages.
                if (!_config.AllowedOrigins.Contains(origin, StringComparer.OrdinalIgnoreCase) &&
                    !string.Equals(origin, $"{context.Request.Scheme}://{context.Request.Host}", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 403;
                    return;
                }
                // Echoes the specific origin. Vary tells caches that the response depends on the
                // Origin header.
                context.Response.Headers.Append("Access-Control-Allow-Origin", origin);
                context.Response.Headers.Append("Vary", "Origin");
            }
            context.Response.Headers.Append("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            context.Response.Headers.Append("Access-Control-Allow-Headers", "Content-Type");
            // Answers browsers' private-network preflight, so an allowed page can call this
            // loopback server.
            context.Response.Headers.Append("Access-Control-Allow-Private-Network", "true");
            // Allowed preflights end here with 204 and never reach an endpoint. Refused origins
            // have already received 403.
            if (context.Request.Method == "OPTIONS")
            {
                context.Response.StatusCode = 204;
                return;
            }
            await next();
        });

        // GET /api/status — health check
        _app.MapGet("/api/status", () => Results.Ok(new
        {
            app = "BrareVan Companion",
            version = "1.2.6",
            apiVersion = "1.0",
            status = "running",
            printer = _config.PrinterName ?? "(not configured)"
        }));

        // POST /api/open-drawer — kick the cash drawer
        _app.MapPost("/api/open-drawer", () =>
        {
            try
            {
                // The enabled switch is checked before the printer name, so a disabled drawer
                // reports that reason even when no printer is set.
                if (!_config.CashDrawerEnabled)
                {
                    _onStatusUpdate("API: Cash drawer is disabled", true);
                    return Results.BadRequest(new { error = "Cash drawer is disabled in BrareVan Companion settings" });
                }
                if (string.IsNullOrEmpty(_config.PrinterName))
                {
                    _onStatusUpdate("API: No printer configured", true);
                    return Results.BadRequest(new { error = "No printer configured" });
                }

                var kickBytes = _config.GetKickBytes();
                RawPrinterHelper.SendBytesToPrinter(_config.PrinterName, kickBytes, "BrareVan Companion API Drawer Kick");
                _onStatusUpdate($"API: Drawer opened ({_config.PrinterName})", false);
                return Results.Ok(new { success = true, printer = _config.PrinterName });
            }
            catch (Exception ex)
            {
                _onStatusUpdate($"API: Failed — {ex.Message}", true);
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        // GET /api/open-drawer — instructions
        _app.MapGet("/api/open-drawer", () => Results.Ok(new
        {
            message = "Use POST to actually open the drawer. GET is just for info.",
            howToUse = "POST /api/open-drawer",
            example = $"fetch('http://localhost:{_config.ApiPort}/api/open-drawer', {{ method: 'POST' }})",
        }));

        // GET /api/printers — list available printers
        _app.MapGet("/api/printers", () =>
        {
            var printers = new List<string>();
            foreach (string printer in PrinterSettings.InstalledPrinters)
                printers.Add(printer);
            return Results.Ok(new
            {
                printers,
                configured = new
                {
                    pos = _config.CashDrawerEnabled ? _config.PrinterName ?? "(none)" : "(disabled)",
                    receipt = _config.ReceiptPrinter ?? "(none)",
                    contract = _config.ContractPrinter ?? "(none)",
                    stocklabel = _config.StockLabelPrinter ?? "(none)",
                    jewellabel = _config.JewelLabelPrinter ?? "(none)",
                    reports = _config.ReportsPrinter ?? "(none)",
                },
            });
        });

        // POST /api/print — print a PDF to the printer configured for a job type
        _app.MapPost("/api/print", async (HttpContext ctx) =>
        {
            try
            {
                // Malformed JSON or a non-JSON content type throws here, and the general handler
                // returns 500.
                var req = await ctx.Request.ReadFromJsonAsync<PrintRequest>();
                if (req == null || string.IsNullOrEmpty(req.Pdf))
                    return Results.BadRequest(new { error = "Missing 'pdf' field (base64-encoded PDF)" });

                // Contracts are matched ignoring case and use their own path, with no fallback to
                // the default printer.
                if (string.Equals(req.Type, "contract", StringComparison.OrdinalIgnoreCase))
                    return SendContract(req);

                // A request without a type goes to the default printer.
                string? printerName = _config.GetPrinterForJobType(req.Type) ?? (req.Type is null ? _config.PrinterName : null);
                PrintSettings settings = _config.GetSettingsForJobType(req.Type);

                if (string.IsNullOrEmpty(printerName))
                {
                    _onStatusUpdate($"API: No printer configured for '{req.Type ?? "default"}'", true);
                    return Results.BadRequest(new { error = $"No printer configured for job type '{req.Type ?? "default"}'" });
                }

                // Zero or negative copies become 1. A body without copies keeps the default of 1.
                int copies = req.Copies > 0 ? req.Copies : 1;
                PdfPrintHelper.PrintPdfFromBase64(req.Pdf, printerName, copies, settings);
                _onStatusUpdate($"API: Printed {req.Type ?? "document"} to {printerName}", false);
                return Results.Ok(new { success = true, printer = printerName, jobType = req.Type ?? "document", copies });
            }
            catch (FormatException)
            {
                // Any FormatException in this handler lands here, including SendContract's base64
                // decode, which runs outside that method's try block.
                _onStatusUpdate("API: Invalid base64 PDF data", true);
                return Results.BadRequest(new { error = "Invalid base64 PDF data" });
            }
            catch (Exception ex)
            {
                _onStatusUpdate($"API: Print failed — {ex.Message}", true);
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
        });

        _app.MapGet("/api/print", () => Results.Ok(new
        {
            message = "POST a JSON body to print a PDF silently.",
            howToUse = "POST /api/print",
            body = new { pdf = "(base64-encoded PDF data)", type = "receipt | contract | stocklabel | jewellabel | report | (omit for default printer)", copies = 1 },
            jobTypes = new
            {
                receipt = _config.ReceiptPrinter ?? "(none)",
                contract = _config.ContractPrinter ?? "(none)",
                stockLabel = _config.StockLabelPrinter ?? "(none)",
                jewelLabel = _config.JewelLabelPrinter ?? "(none)",
                reports = _config.ReportsPrinter ?? "(none)",
                fallback = _config.PrinterName ?? "(none)",
            },
        }));

        await _app.StartAsync();
        // Set only after the server has started, so a failed start leaves it false.
        IsRunning = true;
    }

    /// <summary>
    /// Prints a contract to ContractPrinter, which may be null, and turns ContractPrintException
    /// into a 400 or 500 response with a status of "uncertain" or "failed". Other exceptions
    /// propagate to the print handler.
    /// </summary>
    private IResult SendContract(PrintRequest request)
    {
        string? printerName = _config.ContractPrinter;
        int copies = request.Copies > 0 ? request.Copies : 1;
        byte[] pdfData = Convert.FromBase64String(request.Pdf);
        ContractPdfPrinter.Result result;
        try
        {
            result = ContractPdfPrinter.Send(pdfData, printerName, copies, _config.ContractSettings, null);
        }
        catch (ContractPrintException ex)
        {
            string target = string.IsNullOrWhiteSpace(printerName) ? "" : " to " + printerName;
            // Uncertain means some data may already have reached Windows, so the message asks the
            // user to check the queue before retrying.
            string message = ex.Uncertain
                ? $"Couldn't confirm this contract was sent{target}. {ex.Message} Windows may have received some or all of it. Check the printer or its queue before retrying."
                : "Couldn't send this contract" + target + ". " + ex.Message;
            // The notice is sent before the save instructions are appended below, so only the HTTP
            // response carries them.
            _onContractNotice(new ContractPrintNotice(
                message, false, ex.CanSaveOriginal ? pdfData : null));
            if (ex.CanSaveOriginal)
                message += " Open BrareVan Companion from Start, select Failed contracts, then choose Save original PDF to print it manually.";
            // Returns 400 when no printer is named or the original cannot be saved. Otherwise it
            // returns 500; for example, a named printer with a savable PDF gives 500.
            return Results.Json(new { error = message, status = ex.Uncertain ? "uncertain" : "failed", saveAvailable = ex.CanSaveOriginal },
                statusCode: string.IsNullOrWhiteSpace(printerName) || !ex.CanSaveOriginal ? 400 : 500);
        }
        // Any paper other than Letter is reported as A4.
        string paper = result.Paper == PaperKind.Letter ? "Letter" : "A4";
        string? notice = null;
        // A4 gets only a status line. Letter raises a notice (flag true, no PDF), and the same
        // text is returned in the response.
        if (paper != "Letter")
            _onStatusUpdate("API: Contract sent to " + printerName, false);
        else
        {
            string detail = result.Reduced ? "The contract was reduced to fit. " : "";
            notice = "Sent to " + printerName + " on Letter because A4 wasn't available. "
                + detail
                + "Check that every page is complete and readable before signing or using it. Have the printer setup checked for A4.";
            _onContractNotice(new ContractPrintNotice(notice, true, null));
        }
        // notice is null when the contract went out on A4.
        return Results.Ok(new { success=true, printer=printerName, jobType=request.Type, copies, status="sent", paper, notice });
    }

    public async Task StopAsync()
    {
        // Cleared before stopping, so the app reads as not running during shutdown.
        IsRunning = false;
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            // Clearing the field lets StartAsync build a new server later.
            _app = null;
        }
    }
}

/// <summary>
/// JSON body for POST /api/print. Pdf defaults to empty, so a body without it gets 400.
/// </summary>
public class PrintRequest
{
    public string? Type { get; set; }
    public string Pdf { get; set; } = "";
    public int Copies { get; set; } = 1;
}
