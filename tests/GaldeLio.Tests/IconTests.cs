using GaldeLio.Core.Icons;
using SkiaSharp;
using Xunit;

namespace GaldeLio.Tests;

public class IconTests
{
    [Fact]
    public void IcnsReader_extracts_png_block_written_by_PngEncoder()
    {
        using var t = new TempHome();
        // Four RGBA pixels in row order: red, green, blue, then fully transparent. Pixel (1,0) is
        // therefore the green one.
        var rgba = new byte[] { 255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 255, 255, 0, 0, 0, 0 };
        var png = PngEncoder.Encode(2, 2, rgba);
        using (var bitmap = SKBitmap.Decode(png))
        {
            Assert.Equal(2, bitmap.Width);
            Assert.Equal(new SKColor(0, 255, 0, 255), bitmap.GetPixel(1, 0));
        }

        // An ICNS block is a four-letter type, then a big-endian length that includes the 8-byte
        // header, then the data. For example, 20 data bytes give a length of 28.
        static byte[] Block(string type, byte[] data)
        {
            var len = data.Length + 8;
            return System.Text.Encoding.ASCII.GetBytes(type).Concat(new[] { (byte)(len >> 24), (byte)(len >> 16), (byte)(len >> 8), (byte)len }).Concat(data).ToArray();
        }
        // A non-PNG block comes before the PNG, so the test only passes if the reader skips blocks
        // by their length.
        var body = Block("is32", new byte[20]).Concat(Block("ic08", png)).ToArray();
        var icns = Block("icns", body);
        var file = t.File("app.icns", "");
        File.WriteAllBytes(file, icns);

        Assert.Equal(png, IcnsReader.ExtractPng(file));
        // 20 bytes are the outer header, the "is32" header and 4 of its data bytes. No PNG is
        // left, so the result must be null.
        File.WriteAllBytes(file, icns[..20]);
        Assert.Null(IcnsReader.ExtractPng(file));
    }

    [Fact]
    public void SvgRasterizer_keeps_aspect_ratio_and_refuses_bad_svg()
    {
        // The 10x20 shape is drawn into 64x64 without stretching. The middle (x=32) is red and the
        // side margin at x=4 stays transparent.
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 20\" width=\"10\" height=\"20\"><rect width=\"10\" height=\"20\" fill=\"#FF0000\"/></svg>";

        var png = SvgRasterizer.RenderPng(svg, 64);

        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal(64, bitmap.Width);
        Assert.Equal(64, bitmap.Height);
        Assert.Equal(SKColors.Red, bitmap.GetPixel(32, 32));
        Assert.Equal(0, bitmap.GetPixel(4, 32).Alpha);
        Assert.Null(SvgRasterizer.RenderPng("isto não é svg", 64));
    }
}
