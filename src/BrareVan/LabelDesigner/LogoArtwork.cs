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
    public const int MaxBytes = 1_000_000;
    private readonly SKSvg? svg;
    private readonly SKPicture? picture;
    private readonly SKImage? image;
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
        if (document.Root?.Name != XName.Get("svg", "http://www.w3.org/2000/svg"))
        {
            return null;
        }

        using var cleanXml = new MemoryStream();
        document.Root.Save(cleanXml);
        cleanXml.Position = 0;
        var svg = new SKSvg();
        try
        {
            var options = new Svg.SvgDocumentLoadOptions { ProcessingMode = Svg.SvgProcessingMode.Robust, ExternalResources = Svg.SvgExternalResourcePolicy.Deny };
            var picture = svg.Load(cleanXml, new Svg.Model.SvgParameters(null, null, null, options));
            if (picture is not null && picture.CullRect.Width > 0 && picture.CullRect.Height > 0 &&
                float.IsFinite(picture.CullRect.Width) && float.IsFinite(picture.CullRect.Height))
            {
                return new LogoArtwork(svg, picture);
            }
        }
        catch
        {
            svg.Dispose();
            throw;
        }

        svg.Dispose();
        return null;
    }

    private static LogoArtwork? LoadRaster(byte[] bytes, SKEncodedImageFormat format)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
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
