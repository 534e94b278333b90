using SkiaSharp;
using Svg.Skia;

namespace GaldeLio.Core.Icons;

/// <summary>Desenha um ícone SVG em PNG quadrado, mantendo a proporção.</summary>
public static class SvgRasterizer
{
    /// <summary>PNG de size×size com o SVG centralizado; null quando o SVG não é legível.</summary>
    public static byte[]? RenderPng(string svg, int size)
    {
        // Any exception from parsing, drawing or encoding ends in null, the same result as an
        // unreadable SVG.
        try
        {
            using var doc = new SKSvg();
            var picture = doc.FromSvg(svg);
            if (picture is null) return null;
            var bounds = picture.CullRect;
            if (bounds.Width <= 0 || bounds.Height <= 0) return null;

            using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.Transparent);
                // The smaller ratio makes the whole picture fit. For example, a 48×24 SVG at size
                // 96 gets scale 2 and fills 96×48.
                var scale = Math.Min(size / bounds.Width, size / bounds.Height);
                // This centres the scaled picture. In that example it moves 24 pixels down,
                // leaving transparent bands above and below.
                canvas.Translate((size - bounds.Width * scale) / 2, (size - bounds.Height * scale) / 2);
                canvas.Scale(scale);
                // This is applied to the picture before the scale and centring, so a CullRect that
                // does not start at 0,0 still lands at the canvas origin.
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.DrawPicture(picture);
            }
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return data?.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
