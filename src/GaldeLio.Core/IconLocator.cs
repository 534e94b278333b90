using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using GaldeLio.Core.Detection;
using GaldeLio.Core.Icons;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core;

public static class IconLocator
{
    /// <summary>
    /// Keyed by the raw IconSource with ordinal comparison, so paths differing only in case are
    /// cached separately; null values are stored too, so a failed lookup is not retried until
    /// ClearCache.
    /// </summary>
    static readonly Dictionary<string, byte[]?> Cache = new(StringComparer.Ordinal);
    static readonly object Gate = new();

    /// <summary>PNG do ícone do app (em cache). null se não localizado.</summary>
    public static byte[]? GetPng(DetectedApp app)
    {
        var src = app.IconSource;
        if (string.IsNullOrEmpty(src)) return null;
        // The lock covers only the lookup and the store, not Load, so two threads can load the
        // same source at once; the later store wins, which is harmless because both yield the same
        // result.
        lock (Gate)
            if (Cache.TryGetValue(src, out var hit)) return hit;

        byte[]? png = null;
        // Any exception from a reader or extractor becomes a cached null rather than reaching the
        // UI.
        try { png = Load(src); } catch { /* ícone indisponível */ }

        lock (Gate) Cache[src] = png;
        return png;
    }

    public static void ClearCache()
    {
        lock (Gate) Cache.Clear();
    }

    static byte[]? Load(string src)
    {
        if (src.EndsWith(".icns", StringComparison.OrdinalIgnoreCase))
            return IcnsReader.ExtractPng(src);
        if (src.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && File.Exists(src))
        {
            var raw = File.ReadAllBytes(src);
            return PngEncoder.IsPng(raw) ? raw : null;   // arquivo .png que não é PNG de verdade nunca vai pra UI
        }
        if (OperatingSystem.IsWindows())
        {
            // "caminho,índice" (formato do DisplayIcon no registro)
            var index = 0; var comma = src.LastIndexOf(',');
            // comma > 2 keeps a comma inside a short drive prefix from being read as an index;
            // e.g. "C:\app.exe,-101" gives path "C:\app.exe" and index -101. A non-numeric tail
            // leaves the whole string as the path.
            if (comma > 2 && int.TryParse(src.AsSpan(comma + 1), out var idx)) { index = idx; src = src[..comma]; }
            return WindowsIconExtractor.ExtractPng(src, 256, index);
        }
        // On non-Windows systems only .icns and real .png files produce an icon.
        return null;
    }

    /// <summary>
    /// Resolve o ícone de um software instalado em Linux: caminho absoluto (ou o mesmo com .png),
    /// nome no tema hicolor/pixmaps, PNG de mesmo nome na pasta do app e, por último, um PNG
    /// da pasta do app com "icon"/"icone" no nome ou do próprio produto.
    /// </summary>
    public static string? ResolveLinuxIcon(string? icon, string? appDir)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(icon))
            {
                // A rooted non-PNG path such as "/opt/x/app.svg" is retried as "/opt/x/app.png";
                // when neither exists, the search falls through to the appDir scan below.
                if (Path.IsPathRooted(icon))
                {
                    if (File.Exists(icon) && icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return icon;
                    var alt = Path.ChangeExtension(icon, ".png");          // mesmo caminho com extensão .png
                    if (File.Exists(alt)) return alt;
                }
                else
                {
                    // nome relativo: tema hicolor (nome sem extensão OU o próprio "x.png") + pixmaps
                    var name = icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? icon[..^4] : icon;
                    var home = AppPaths.Home;
                    string[] themes = { Path.Combine(home, ".local", "share", "icons", "hicolor"),
                                        Path.Combine(home, ".icons", "hicolor"),
                                        "/usr/local/share/icons/hicolor", "/usr/share/icons/hicolor" };
                    // Sizes are tried in this order inside each theme, so a 256 icon in a user
                    // theme beats a 512 icon in a system theme.
                    string[] sizes = { "256x256", "512x512", "128x128", "192x192", "96x96", "64x64", "48x48" };
                    foreach (var t in themes)
                        foreach (var s in sizes)
                        {
                            var p = Path.Combine(t, s, "apps", name + ".png");
                            if (File.Exists(p)) return p;
                        }
                    foreach (var p in new[] { "/usr/share/pixmaps/" + name + ".png", Path.Combine(home, ".local", "share", "pixmaps", name + ".png") })
                        if (File.Exists(p)) return p;
                    if (appDir is not null) { var near = Path.Combine(appDir, name + ".png"); if (File.Exists(near)) return near; }
                }
            }

            // último recurso: PNG da pasta do app
            if (!string.IsNullOrEmpty(appDir) && Directory.Exists(appDir))
            {
                // Candidates whose name contains "icon" come first, then product-named ones;
                // FirstOrDefault then rejects any file matching neither, so an unrelated PNG is
                // never returned.
                return Matcher.SafeFiles(appDir, "*.png")
                    .OrderByDescending(f => Path.GetFileName(f).Contains("icon", StringComparison.OrdinalIgnoreCase)
                                          || Path.GetFileName(f).Contains("icone", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(f => Matcher.IsEvvoTro(Path.GetFileName(f)))
                    .FirstOrDefault(f => Path.GetFileName(f).Contains("icon", StringComparison.OrdinalIgnoreCase)
                                      || Path.GetFileName(f).Contains("icone", StringComparison.OrdinalIgnoreCase)
                                      || Matcher.IsEvvoTro(Path.GetFileName(f)));
            }
        }
        catch { }
        return null;
    }
}
