namespace GaldeLio.Core.Icons;

/// <summary>
/// Lê arquivos .icns e extrai o melhor bloco PNG. Sem nenhuma biblioteca externa. Só serve com
/// ícones guardados como PNG; os demais blocos são ignorados.
/// </summary>
public static class IcnsReader
{
    // Ordem de preferência dos tipos de bloco.
    static readonly string[] Preferred =
        { "ic08", "ic13", "ic09", "ic14", "ic07", "ic10", "ic12", "ic11", "icp6", "icp5" };

    /// <summary>Bytes do melhor bloco PNG encontrado no arquivo, ou null se não houver PNG algum.</summary>
    public static byte[]? ExtractPng(string file)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            // An .icns file starts with the ASCII magic "icns" followed by a big-endian total
            // length.
            if (bytes.Length < 8 || bytes[0] != 'i' || bytes[1] != 'c' || bytes[2] != 'n' || bytes[3] != 's')
                return null;

            var blobs = new Dictionary<string, (int Offset, int Length)>();
            int pos = 8;
            // The declared length is clamped to the real file size, so an overstated header cannot
            // read past the array.
            int end = Math.Min(bytes.Length, ReadBE(bytes, 4));
            while (pos + 8 <= end)
            {
                var type = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int blockLen = ReadBE(bytes, pos + 4);
                // Each block length includes its 8-byte header; lengths under 8 would loop forever
                // or go negative, so parsing stops there.
                if (blockLen < 8 || pos + blockLen > bytes.Length) break; // arquivo truncado/corrompido
                // TryAdd keeps the first block of each type when a type repeats.
                blobs.TryAdd(type, (pos + 8, blockLen - 8));
                pos += blockLen;
            }

            foreach (var type in Preferred)
            {
                if (!blobs.TryGetValue(type, out var b)) continue;
                var data = new byte[b.Length];
                Buffer.BlockCopy(bytes, b.Offset, data, 0, b.Length);
                if (PngEncoder.IsPng(data)) return data;
            }
            // Qualquer outro PNG que tenha aparecido no arquivo (tipo fora da lista).
            foreach (var b in blobs.Values)
            {
                if (b.Length < 8) continue;
                var data = new byte[b.Length];
                Buffer.BlockCopy(bytes, b.Offset, data, 0, b.Length);
                if (PngEncoder.IsPng(data)) return data;
            }
        }
        catch
        {
            // ícone é detalhe cosmético: qualquer leitura esquisita só cai no ícone genérico
        }
        return null;
    }

    /// <summary>
    /// Big-endian 32-bit read; a length with the top bit set comes out negative and stops the parse
    /// by the blockLen check.
    /// </summary>
    static int ReadBE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
}

/// <summary>
/// Encoder PNG mínimo: monta o arquivo a partir de pixels RGBA crus (deflate do próprio .NET).
/// Os ícones vêm em tamanhos de ícone, então a imagem inteira vai num único chunk IDAT.
/// </summary>
public static class PngEncoder
{
    static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        // Only a short buffer is rejected; extra bytes beyond width*height*4 are ignored.
        if (rgba.Length < width * height * 4)
            throw new ArgumentException("buffer RGBA menor que a imagem");
        using var ms = new MemoryStream();
        // Fixed 8-byte PNG signature that IsPng checks the first four bytes of.
        ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        // IHDR: largura, altura, 8 bits por canal, tipo 6 (RGBA).
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)width);
        WriteBE(ihdr, 4, (uint)height);
        ihdr[8] = 8;
        ihdr[9] = 6;
        ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0; // compressão, filtro, interlace
        WriteChunk(ms, "IHDR", ihdr);

        // Cada linha comeca com o byte de filtro (0 = sem filtro), exigido pelo PNG.
        using (var raw = new MemoryStream())
        {
            using (var z = new System.IO.Compression.ZLibStream(raw,
                       System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                int stride = width * 4;
                for (int y = 0; y < height; y++)
                {
                    // Each row is prefixed with filter type 0, so each row occupies 1 + width*4
                    // bytes in the compressed stream; for a 16-pixel-wide icon, that is 65 bytes
                    // per row.
                    z.WriteByte(0);
                    z.Write(rgba, y * stride, stride);
                }
            }
            // The zlib stream is disposed before ToArray so its final block and checksum are
            // already flushed into raw.
            WriteChunk(ms, "IDAT", raw.ToArray());
        }
        WriteChunk(ms, "IEND", Array.Empty<byte>());
        return ms.ToArray();
    }

    public static bool IsPng(byte[] data) =>
        data != null && data.Length > 8
        && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71;

    static void WriteChunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4];
        WriteBE(len, 0, (uint)data.Length);
        s.Write(len);
        var t = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(t);
        s.Write(data);
        // The CRC covers the chunk type and data but not the length, starting from all ones and
        // inverted at the end, as PNG defines.
        uint crc = 0xFFFFFFFFu;
        crc = Update(crc, t);
        crc = Update(crc, data);
        var crcBytes = new byte[4];
        WriteBE(crcBytes, 0, crc ^ 0xFFFFFFFFu);
        s.Write(crcBytes);
    }

    static uint Update(uint crc, byte[] data)
    {
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    static void WriteBE(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }
}
