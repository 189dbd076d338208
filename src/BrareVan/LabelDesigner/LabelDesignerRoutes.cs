/*
 * Maps the designer's static files and JSON API under one route group that answers only to a
 * localhost Host. Every endpoint passes one filter that rejects cross-origin requests and sets
 * security and no-cache headers. The preview endpoint validates one design and returns the
 * renderer's PNG and issues. The PDF endpoint validates a batch of up to MaxBatchSize designs,
 * renders them, and refuses the file if validation or rendering reports any blocking issue.
 */
namespace BrareVan.LabelDesigner;

using LorreTor;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The stock-label designer at /label-designer/: an editor page, its assets, its live preview
/// and PDF export.
/// </summary>
internal static class LabelDesignerRoutes
{
    /// <summary>
    /// Kept with its trailing slash; Map strips it for the route group, so the group prefix is
    /// /label-designer.
    /// </summary>
    public const string Path = "/label-designer/";
    /// <summary>
    /// Upper bound on designs per PDF request, also published through /api/label so the page sees
    /// the same limit.
    /// </summary>
    const int MaxBatchSize = 20;

    public static void Map(WebApplication app, AppConfig config)
    {
        // Directory that the local File helper reads the page, script, stylesheet and brand image
        // from.
        var files = System.IO.Path.Combine(AppContext.BaseDirectory, "LabelDesigner", "wwwroot");
        // RequireHost accepts only a localhost Host header, on any port.
        var designer = app.MapGroup(Path[..^1]).RequireHost("localhost:*");

        // A request that carries an Origin must come from the designer itself (localhost reaches
        // every loopback service), not just from a reachable Host. Applies to the API too.
        designer.AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            var origin = request.Headers.Origin.ToString();
            // Requests without an Origin header pass. Any Origin must equal this request's own
            // scheme and host, ignoring case, or the call ends with 403 before the endpoint runs.
            if (origin.Length > 0 &&
                !string.Equals(origin, $"{request.Scheme}://{request.Host}",
                    StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Set before the endpoint runs, so every response that reaches next carries these
            // headers; the 403 above does not.
            context.HttpContext.Response.Headers.ContentSecurityPolicy =
                "default-src 'self'; img-src 'self' data: blob:; style-src 'self' 'unsafe-inline'; frame-ancestors 'none'; base-uri 'none'";
            // The page and script are served fresh every time: they are not versioned.
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(context);
        });

        // Each asset maps to a fixed file name, so a request cannot select any other file from the
        // directory.
        designer.MapGet("/", () => File("index.html", "text/html; charset=utf-8"));
        designer.MapGet("/designer.js", () => File("designer.js", "text/javascript; charset=utf-8"));
        designer.MapGet("/designer.css", () => File("designer.css", "text/css; charset=utf-8"));
        designer.MapGet("/brarevan-brand.png", () => File("brarevan-brand.png", "image/png"));

        // The renderer draws its page and SafeArea from the same LabelSpec sizes.
        designer.MapGet("/api/label", () => Results.Ok(new
        {
            widthMm = LabelSpec.WidthMm,
            heightMm = LabelSpec.HeightMm,
            safeMarginMm = LabelSpec.SafeMarginMm,
            maxDataUrlBytes = 1_000_000,
            maxBatchSize = MaxBatchSize,
            sample = LabelSpec.Sample,
        }));

        designer.MapGet("/api/destination", () => Results.Ok(new { printer = config.StockLabelPrinter }));

        designer.MapPost("/api/preview", (LabelDesign design, LabelRenderer renderer) =>
        {
            var error = LabelSpec.Validate(design);
            // A null from Validate means the design is accepted; otherwise its message goes back
            // as { error } with status 400.
            return error is null ? Results.Ok(renderer.Preview(design)) : Results.BadRequest(new { error });
        });

        designer.MapPost("/api/pdf", (LabelDesign[] designs, LabelRenderer renderer) =>
        {
            // Empty and oversized batches are rejected before any validation; e.g. 21 designs
            // return 400 with no per-item issues.
            if (designs.Length is < 1 or > MaxBatchSize)
                return Results.BadRequest(new { error = $"Choose between 1 and {MaxBatchSize} labels." });
            // Validate every label before the renderer touches any.
            var invalid = new List<object>();
            // Collects every failing design rather than stopping at the first, with 1-based
            // positions; null-conditional access keeps the report working if an element or its
            // barcode is null.
            for (var index = 0; index < designs.Length; index++)
            {
                var error = LabelSpec.Validate(designs[index]);
                if (error is not null)
                    invalid.Add(new { position = index + 1, barcode = designs[index]?.Barcode?.Value, message = error });
            }

            if (invalid.Count != 0)
                return Results.BadRequest(new { error = "Fix or remove the listed items.", issues = invalid });

            (byte[] Pdf, IReadOnlyList<(int Label, LabelIssue Issue)> Issues) render =
                renderer.ExportPdf(designs);
            // Renderer issues carry 1-based label numbers, hence label - 1. Only issues marked
            // BlocksExport stop the download; warnings are left out of this response.
            foreach (var (label, issue) in render.Issues.Where(entry => entry.Issue.BlocksExport))
                invalid.Add(new { position = label, barcode = designs[label - 1].Barcode.Value, message = issue.Message });

            // Validation left invalid empty to reach this point, so anything in it now came from
            // rendering.
            return invalid.Count == 0
                ? Results.File(render.Pdf, "application/pdf")
                : Results.BadRequest(new { error = "Fix or remove the listed items.", issues = invalid });
        });

        // Joins the asset directory with a fixed name and lets Results.File send it with the given
        // content type.
        IResult File(string name, string type) => Results.File(System.IO.Path.Combine(files, name), type);
    }
}
