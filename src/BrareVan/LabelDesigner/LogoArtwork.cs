/*
 * Turns an uploaded logo, sent as a base64 data URL, into either an SVG picture or a decoded PNG
 * or JPEG image, and draws it fitted into a label box. Load checks the data URL header, decodes
 * the base64 into a bounded buffer, and chooses LoadSvg or LoadRaster by the declared format. Each
 * loader checks that the content really is that format and returns null otherwise. The private
 * constructors record the artwork's source rectangle, and Draw uses it for uniform scaling. The
 * caller owns the returned object and must dispose it.
 */
using SkiaSharp;
using Svg.Skia;
using System.Xml;
using System.Xml.Linq;

namespace BrareVan.LabelDesigner;

/// <summary>
/// A validated, ready to render version of an uploaded logo. Vector logos keep their original
/// geometry; raster logos are decoded only after their real file format has been checked.
/// </summary>
internal sealed class LogoArtwork : IDisposable
{
    /// <summary>
    /// Upper limit on decoded bytes. LoadSvg also uses it as the XML reader's character limit.
    /// </summary>
    public const int MaxBytes = 1_000_000;
    private readonly SKSvg? svg;
    private readonly SKPicture? picture;
    private readonly SKImage? image;
    /// <summary>
    /// Source-space rectangle of the artwork. For SVG it is the picture's cull rect, which need not
    /// start at the origin; for rasters it is 0,0 to the pixel size. Draw divides by its width and
    /// height.
    /// </summary>
    private readonly SKRect artworkBounds;

    private LogoArtwork(SKSvg svg, SKPicture picture)
    {
        this.svg = svg;
        this.picture = picture;
        artworkBounds = picture.CullRect;
    }

    private LogoArtwork(SKImage image)
    {
        this.image = image;
        artworkBounds = SKRect.Create(image.Width, image.Height);
    }

    /// <summary>
    /// The designer page's upload: Format "svg", "png" or "jpeg" and Data a base64 data URL. Null
    /// for another format, data that does not decode, more than MaxBytes, or content that is not
    /// the named format.
    /// </summary>
    public static LogoArtwork? Load(LogoSource source)
    {
        // The header runs up to the first comma, must start with "data:" and must end with
        // ";base64", ignoring case.
        var comma = source.Data.IndexOf(',');
        if (comma < 0 || !source.Data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            !source.Data[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Every 4 base64 characters decode to at most 3 bytes. For example, a 29-character string
        // with its comma at index 20 gives (29 - 20) * 3 / 4 = 6 bytes, enough for the 8
        // characters after the comma.
        var bytes = new byte[(source.Data.Length - comma) * 3 / 4];
        // The size limit is applied to the actual decoded length, after decoding.
        if (!Convert.TryFromBase64String(source.Data[(comma + 1)..], bytes, out var length) || length > MaxBytes)
        {
            return null;
        }

        // Trims the buffer to the decoded length so the parsers see no trailing zero bytes.
        bytes = bytes[..length];
        try
        {
            // The format match is exact and case-sensitive, and any other value returns null
            // without parsing.
            return source.Format switch
            {
                "svg" => LoadSvg(bytes),
                "png" => LoadRaster(bytes, SKEncodedImageFormat.Png),
                "jpeg" => LoadRaster(bytes, SKEncodedImageFormat.Jpeg),
                _ => null,
            };
        }
        catch (Exception exception) when (exception is XmlException or InvalidOperationException or FormatException)
        {
            // A malformed upload is reported like any other invalid logo.
            return null;
        }
    }

    /// <summary>
    /// Draws the artwork scaled uniformly to fit inside bounds, centred, and returns the
    /// rectangle it covers.
    /// </summary>
    public SKRect Draw(SKCanvas canvas, SKRect bounds)
    {
        // Uses the smaller ratio so the artwork keeps its aspect ratio. For example, a 320 x 100
        // picture in a 32 x 6.75 box gives ratios 0.1 and 0.0675. The scale is 0.0675, so the
        // drawing is 21.6 x 6.75 with 5.2 left free on each side.
        var scale = Math.Min(bounds.Width / artworkBounds.Width, bounds.Height / artworkBounds.Height);
        var drawn = SKRect.Create(
            bounds.MidX - artworkBounds.Width * scale / 2,
            bounds.MidY - artworkBounds.Height * scale / 2,
            artworkBounds.Width * scale,
            artworkBounds.Height * scale);
        if (picture is not null)
        {
            // Moves the cull rect's corner to zero, scales it, then places it at drawn's corner.
            // Save and Restore keep these transforms from affecting later drawing on the canvas.
            canvas.Save();
            canvas.Translate(drawn.Left, drawn.Top);
            canvas.Scale(scale);
            canvas.Translate(-artworkBounds.Left, -artworkBounds.Top);
            canvas.DrawPicture(picture);
            canvas.Restore();
        }
        else
        {
            // Only the raster constructor leaves picture null, so image is set on this path.
            canvas.DrawImage(image, drawn, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }

        return drawn;
    }

    public static LogoArtwork? LoadSvg(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxBytes
        };
        using var reader = XmlReader.Create(stream, settings);
        var document = XDocument.Load(reader);
        // Only an svg root element in the SVG namespace is accepted; anything else returns null.
        if (document.Root?.Name != XName.Get("svg", "http://www.w3.org/2000/svg"))
        {
            return null;
        }

        // Serialises the parsed root again, so the SVG loader reads the checked XML tree instead
        // of the original bytes.
        using var cleanXml = new MemoryStream();
        document.Root.Save(cleanXml);
        cleanXml.Position = 0;
        var svg = new SKSvg();
        try
        {
            var options = new Svg.SvgDocumentLoadOptions { ProcessingMode = Svg.SvgProcessingMode.SecureStatic, ExternalResources = Svg.SvgExternalResourcePolicy.Disabled };
            var picture = svg.Load(cleanXml, new Svg.Model.SvgParameters(null, null, null, options));
            // Requires a positive, finite size, because Draw divides by these dimensions.
            if (picture is not null && picture.CullRect.Width > 0 && picture.CullRect.Height > 0 &&
                float.IsFinite(picture.CullRect.Width) && float.IsFinite(picture.CullRect.Height))
            {
                return new LogoArtwork(svg, picture);
            }
        }
        catch
        {
            // Disposes and rethrows. Load catches only XML, invalid-operation and format
            // exceptions, so other exceptions reach its caller.
            svg.Dispose();
            throw;
        }

        // On rejection svg is released here. On success, ownership passes to the new LogoArtwork.
        svg.Dispose();
        return null;
    }

    private static LogoArtwork? LoadRaster(byte[] bytes, SKEncodedImageFormat format)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // The codec's detected format must match the declared one, so PNG bytes labelled jpeg are
        // refused. Width and height are limited to 4096 pixels before the full decode.
        if (codec is null || codec.EncodedFormat != format || codec.Info.Width > 4096 || codec.Info.Height > 4096)
        {
            return null;
        }
        using var decoded = SKBitmap.Decode(codec);
        return decoded is null ? null : new LogoArtwork(SKImage.FromBitmap(decoded));
    }

    public void Dispose()
    {
        svg?.Dispose();
        image?.Dispose();
    }
}
