using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using GaldeLio.Core.Models;

namespace GaldeLio.Core.Services;

/// <summary>
/// URLs candidatas ao ícone de um software no portal: o ícone do catálogo e os arquivos
/// de nome fixo dentro da pasta do produto.
/// </summary>
public static class IconSources
{
    public static List<string> For(CatalogEntry entry, string portalBase)
    {
        var baseUri = new Uri(portalBase.EndsWith("/") ? portalBase : portalBase + "/");
        var list = new List<string>();
        // Duplicates are checked without regard to case, and the first occurrence keeps its
        // position in the priority order.
        void Add(string? u) { if (Resolve(u, baseUri) is { } r && !list.Contains(r, StringComparer.OrdinalIgnoreCase)) list.Add(r); }

        // 1º o ícone do catálogo — SVG é trocado pelas variantes PNG de mesmo nome
        var iconUrl = entry.IconUrl;
        if (!string.IsNullOrWhiteSpace(iconUrl))
        {
            if (iconUrl.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            { var s = iconUrl[..^4]; Add(s + "-256.png"); Add(s + "-512.png"); Add(s + ".png"); Add(s + "-192.png"); }
            else Add(iconUrl);
        }

        // 2º a pasta do produto — nomes fixos de arquivo
        foreach (var folder in Folders(entry, baseUri))
        {
            Add(folder + "/" + folder + "-256.png");
            Add(folder + "/icone-256.png");
            Add(folder + "/" + folder + "-512.png");
            Add(folder + "/icone.png");
            Add(folder + "/" + folder + ".png");
            Add(folder + "/icon.png");
        }
        return list;
    }

    /// <summary>Pastas nas URLs de instalação/versão — o primeiro segmento após a base do portal (exceto nomes de plataforma).</summary>
    static IEnumerable<string> Folders(CatalogEntry e, Uri baseUri)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var u in new[] { e.InstallUrl?.Windows, e.InstallUrl?.Mac, e.InstallUrl?.Linux, e.CurrentVersionUrl })
        {
            if (Resolve(u, baseUri) is not { } full) continue;
            var path = new Uri(full).AbsolutePath;
            // URLs outside the portal base yield no folder.
            if (!new Uri(full).Host.Equals(baseUri.Host, StringComparison.OrdinalIgnoreCase)
                || !path.StartsWith(baseUri.AbsolutePath, StringComparison.OrdinalIgnoreCase)) continue;
            var segs = path[baseUri.AbsolutePath.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            // At least two segments are required so that a file sitting directly under the base is
            // not mistaken for a folder; e.g. "app/setup.exe" gives "app", while "setup.exe" gives
            // nothing.
            if (segs.Length >= 2 && segs[0].ToLowerInvariant() is not ("windows" or "mac" or "linux"))
                if (seen.Add(segs[0])) yield return segs[0];
        }
        // por último, o próprio Id como pasta (exceto ids x-* e c-*)
        if (!string.IsNullOrWhiteSpace(e.Id) && !e.Id.StartsWith("x-") && !e.Id.StartsWith("c-") && seen.Add(e.Id)) yield return e.Id;
    }

    public static string? Resolve(string? url, Uri baseUri)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        url = url.Trim();
        // Protocol-relative URLs are given https.
        if (url.StartsWith("//")) url = "https:" + url;
        // Only http and https count as absolute; on some platforms a rooted "/path" parses as a
        // file URI, and this check sends it on to be resolved against the base instead.
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && (abs.Scheme == "http" || abs.Scheme == "https"))
            return abs.ToString();
        if (url.StartsWith("download/", StringComparison.OrdinalIgnoreCase)) url = "/" + url;   // "download/..." é relativo à raiz do site, não à base do portal
        return Uri.TryCreate(baseUri, url, out var rel) ? rel.ToString() : null;
    }

    /// <summary>
    /// Verifica pela assinatura se os bytes são uma imagem raster (PNG, JPEG, WebP ou GIF).
    /// </summary>
    public static bool IsRasterImage(byte[]? d)
    {
        // Twelve bytes are required because the WebP check reads up to index 11.
        if (d is null || d.Length < 12) return false;
        if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return true;       // PNG
        if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return true;                        // JPEG
        if (d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46
            && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50) return true;    // WebP
        if (d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46) return true;                          // GIF
        return false;
    }
}
