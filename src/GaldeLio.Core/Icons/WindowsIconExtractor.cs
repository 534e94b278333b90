using System.Runtime.InteropServices;

namespace GaldeLio.Core.Icons;

/// <summary>
/// Extrai o ícone de um .exe, .dll ou .ico do Windows (user32/gdi32) e devolve em PNG. Só
/// funciona no Windows; fora dele, e em qualquer falha, devolve null.
/// </summary>
public static class WindowsIconExtractor
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint PrivateExtractIconsW(string file, int index, int cx, int cy, IntPtr[] icons, uint[]? ids, uint count, uint flags);

    [DllImport("user32.dll")]
    static extern bool GetIconInfo(IntPtr icon, out IconInfo info);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);

    [DllImport("gdi32.dll")]
    static extern int GetObjectW(IntPtr obj, int size, out BitmapInfo bitmap);

    [DllImport("gdi32.dll")]
    static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint lines, byte[] bits, ref BitmapInfoHeader info, uint usage);

    [DllImport("user32.dll")]
    static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr obj);

    [StructLayout(LayoutKind.Sequential)]
    struct IconInfo
    {
        public bool IsIcon;
        public int XHotspot;
        public int YHotspot;
        public IntPtr Mask;
        public IntPtr Color;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfo
    {
        public int Type;
        public int Width;
        public int Height;
        public int WidthBytes;
        public ushort Planes;
        public ushort BitsPixel;
        public IntPtr Bits;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader
    {
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }

    public static byte[]? ExtractPng(string file, int size, int index)
    {
        // This check runs before any call into user32 or gdi32, which exist only on Windows.
        if (!OperatingSystem.IsWindows() || !File.Exists(file)) return null;
        var icons = new IntPtr[1];
        try
        {
            // This asks for a single size×size icon at the given index. Zero extracted icons or a
            // null handle means there is nothing to convert.
            if (PrivateExtractIconsW(file, index, size, size, icons, null, 1, 0) == 0 || icons[0] == IntPtr.Zero) return null;
            if (!GetIconInfo(icons[0], out var info)) return null;
            try
            {
                // A monochrome icon has no colour bitmap, and its mask bitmap is double height.
                // That is why the height is halved below.
                var color = info.Color != IntPtr.Zero ? info.Color : info.Mask;
                if (GetObjectW(color, Marshal.SizeOf<BitmapInfo>(), out var bmp) == 0) return null;
                int w = bmp.Width, h = info.Color != IntPtr.Zero ? bmp.Height : bmp.Height / 2;
                var bgra = ReadBits(color, w, h);
                if (bgra is null) return null;

                // Ícones antigos não têm alfa: a máscara diz o que é transparente.
                var hasAlpha = false;
                // If every alpha byte is zero, the image is treated as having no alpha channel.
                for (var i = 3; i < bgra.Length; i += 4) if (bgra[i] != 0) { hasAlpha = true; break; }
                var mask = !hasAlpha && info.Mask != IntPtr.Zero ? ReadBits(info.Mask, w, h) : null;

                // BGRA becomes RGBA by swapping bytes 0 and 2. For example, 10,20,30,255 becomes
                // 30,20,10,255.
                var rgba = new byte[w * h * 4];
                for (var p = 0; p < w * h; p++)
                {
                    var o = p * 4;
                    rgba[o] = bgra[o + 2];
                    rgba[o + 1] = bgra[o + 1];
                    rgba[o + 2] = bgra[o];
                    // Without alpha, a non-zero first byte in the 32-bit mask pixel means
                    // transparent. Any other value, or no mask at all, means opaque.
                    rgba[o + 3] = hasAlpha ? bgra[o + 3] : mask is not null && mask[o] != 0 ? (byte)0 : (byte)255;
                }
                return PngEncoder.Encode(w, h, rgba);
            }
            finally
            {
                // GetIconInfo hands over its own bitmaps, so both are deleted here on every path,
                // including early returns.
                if (info.Color != IntPtr.Zero) DeleteObject(info.Color);
                if (info.Mask != IntPtr.Zero) DeleteObject(info.Mask);
            }
        }
        catch
        {
            return null;
        }
        finally
        {
            // This runs even after early returns and exceptions, so the extracted icon handle is
            // always destroyed.
            if (icons[0] != IntPtr.Zero) DestroyIcon(icons[0]);
        }
    }

    /// <summary>Pixels do bitmap em BGRA de 32 bits, de cima para baixo.</summary>
    static byte[]? ReadBits(IntPtr bitmap, int width, int height)
    {
        var header = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height, // negativo: linhas de cima para baixo
            Planes = 1,
            BitCount = 32,
        };
        // The buffer is sized for the 32 bits per pixel requested in the header. For example,
        // 32×32 takes 4096 bytes.
        var bits = new byte[width * height * 4];
        var dc = GetDC(IntPtr.Zero);
        try
        {
            // Zero copied lines is treated as a failure.
            return GetDIBits(dc, bitmap, 0, (uint)height, bits, ref header, 0) == 0 ? null : bits;
        }
        finally
        {
            // The screen DC taken with a null window must be released with the same null window.
            ReleaseDC(IntPtr.Zero, dc);
        }
    }
}
