using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using GaldeLio.Core.Models;

namespace GaldeLio.Core.Services;

/// <summary>
/// Lê a página do portal de downloads: cada software é um link para uma pasta logo abaixo do
/// endereço do portal (<c>&lt;a href="prisma/"&gt;Prisma 18.28&lt;/a&gt;</c>).
/// </summary>
public static class PortalDiscovery
{
    private static readonly Regex Link = new(@"<a\b[^>]*?\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))[^>]*>(.*?)</a\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Svg = new(@"<svg\b.*?</svg\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Version = new(@"\s+v?(\d+(?:\.\d+)+[a-z]?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string CacheFile => Path.Combine(AppPaths.DataDir, "portal.json");

    public static List<CatalogEntry> Parse(string html, string portalBase)
    {
        var found = new List<CatalogEntry>();
        var baseUri = new Uri(portalBase.EndsWith('/') ? portalBase : portalBase + "/");
        foreach (Match m in Link.Matches(html ?? ""))
        {
            var href = WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            if (!Uri.TryCreate(baseUri, href.Trim(), out var uri) || uri.Host != baseUri.Host || uri.Scheme != baseUri.Scheme) continue;
            var path = uri.AbsolutePath;
            if (!path.StartsWith(baseUri.AbsolutePath, StringComparison.Ordinal) || !path.EndsWith('/')) continue;
            var folder = Uri.UnescapeDataString(path[baseUri.AbsolutePath.Length..].TrimEnd('/'));
            if (folder.Length == 0 || folder.Contains('/') || folder is "." or ".."
                || folder.ToLowerInvariant() is "windows" or "mac" or "linux") continue;
            if (found.Any(f => string.Equals(f.Id, folder, StringComparison.OrdinalIgnoreCase))) continue;

            var inner = m.Groups[4].Value;
            var svg = Svg.Match(inner);
            var name = Regex.Replace(WebUtility.HtmlDecode(Tag.Replace(Svg.Replace(inner, " "), " ")), @"\s+", " ").Trim();
            string? version = null;
            var v = Version.Match(name);
            if (v.Success)
            {
                version = v.Groups[1].Value;
                name = name[..v.Index].Trim();
            }
            found.Add(new CatalogEntry
            {
                Id = folder,
                Name = name.Length > 0 ? name : TextUtil.PrettyName(folder),
                PortalVersion = version,
                SvgIcon = svg.Success ? svg.Value : null,
                DownloadUrl = new Uri(uri.GetLeftPart(UriPartial.Path)).ToString(),
                Discovered = true,
            });
        }
        return found;
    }

    public static List<CatalogEntry> LoadCache()
    {
        try
        {
            if (!File.Exists(CacheFile)) return new();
            return JsonSerializer.Deserialize<List<CatalogEntry>>(File.ReadAllText(CacheFile), Json.Options) ?? new();
        }
        catch (Exception ex)
        {
            Log.Warn("Cache da página do portal ilegível", ex);
            return new();
        }
    }

    public static void SaveCache(List<CatalogEntry> list)
    {
        try { File.WriteAllText(CacheFile, JsonSerializer.Serialize(list, Json.Options)); }
        catch (Exception ex) { Log.Warn("Não foi possível gravar o cache da página do portal", ex); }
    }

    /// <summary>
    /// Acrescenta ao catálogo os softwares do portal que ele não tem e, nos que tem (mesmo Id),
    /// completa versão do portal, link e ícone SVG que faltarem.
    /// </summary>
    public static Catalog Merge(Catalog catalog, IEnumerable<CatalogEntry> discovered)
    {
        foreach (var d in discovered)
        {
            var known = catalog.Softwares.FirstOrDefault(s => string.Equals(s.Id, d.Id, StringComparison.OrdinalIgnoreCase));
            if (known is null)
            {
                catalog.Softwares.Add(d);
                continue;
            }
            if (string.IsNullOrWhiteSpace(known.PortalVersion)) known.PortalVersion = d.PortalVersion;
            if (string.IsNullOrWhiteSpace(known.DownloadUrl)) known.DownloadUrl = d.DownloadUrl;
            if (string.IsNullOrWhiteSpace(known.SvgIcon)) known.SvgIcon = d.SvgIcon;
        }
        return catalog;
    }
}
