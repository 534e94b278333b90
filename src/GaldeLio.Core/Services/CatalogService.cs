/*
 * Builds the software catalog in layers: first the catalog embedded in the assembly, then the
 * cached catalogo.json, then the entries found on the portal page. The result is exposed as
 * Current. LoadLocal reads only local sources. RefreshRemoteAsync first saves the remote JSON to
 * the cache file, then parses the portal page into the discovered list, and both paths end in
 * Compose. Every composition turns relative URLs into absolute ones against the portal address. A
 * JSON snapshot taken before and after a refresh tells the caller whether anything visible
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GaldeLio.Core.Models;

namespace GaldeLio.Core.Services;

public sealed class CatalogService
{
    public Catalog Current { get; private set; } = new();
    public const string RemoteUrl = "https://portal.example/download/galdelio/catalogo.json";

    /// <summary>
    /// Holds the last non-empty list parsed from the portal page. An empty parse never replaces it.
    /// </summary>
    private List<CatalogEntry> _discovered = new();   // espelho vivo da página do portal

    public Catalog LoadLocal()
    {
        _discovered = PortalDiscovery.LoadCache();
        Current = Compose();
        return Current;
    }

    /// <summary>Embutido + catalogo.json + página do portal.</summary>
    private Catalog Compose()
    {
        var embedded = LoadEmbedded();
        var cached = TryParse(ReadCache());
        // The cache is used only if it parses and keeps at least one entry. A missing, invalid or
        // empty cache leaves the embedded catalog alone.
        var picked = cached is { Softwares.Count: > 0 } ? Merge(embedded, cached) : embedded;
        var c = PortalDiscovery.Merge(picked, _discovered.Select(Clone));   // clone → cada composição é independente
        AbsolutizeUrls(c);   // URLs RELATIVAS → absolutas contra o portal
        return c;
    }

    /// <summary>Torna absolutas, contra o endereço do portal, as URLs relativas do catálogo.</summary>
    public static void AbsolutizeUrls(Catalog c)
    {
        var baseUri = new Uri(string.IsNullOrWhiteSpace(c.Portal) ? "https://portal.example/download/" : c.Portal.EndsWith("/") ? c.Portal : c.Portal + "/");
        // Blank values stay as they are. When resolution returns null, the original string is
        // kept.
        string? F(string? u) => string.IsNullOrWhiteSpace(u) ? u : IconSources.Resolve(u, baseUri) ?? u;
        foreach (var s in c.Softwares)
        {
            s.DownloadUrl = F(s.DownloadUrl);
            s.IconUrl = F(s.IconUrl);
            if (s.InstallUrl is not null) { s.InstallUrl.Windows = F(s.InstallUrl.Windows); s.InstallUrl.Mac = F(s.InstallUrl.Mac); s.InstallUrl.Linux = F(s.InstallUrl.Linux); }
            if (s.VersionUrl is not null) { s.VersionUrl.Windows = F(s.VersionUrl.Windows); s.VersionUrl.Mac = F(s.VersionUrl.Mac); s.VersionUrl.Linux = F(s.VersionUrl.Linux); }
        }
    }

    /// <summary>
    /// A JSON round trip gives a deep copy, so merging and URL rewriting never change the entries
    /// held in _discovered.
    /// </summary>
    private static CatalogEntry Clone(CatalogEntry e) =>
        JsonSerializer.Deserialize<CatalogEntry>(JsonSerializer.Serialize(e, Json.Options), Json.Options)!;

    public async Task<bool> RefreshRemoteAsync(HttpClient http, CancellationToken ct = default)
    {
        // The snapshot is taken before both fetches, so a change from either source counts.
        var before = Snapshot(Current);
        // 1º: catalogo.json (opcional — quando houver, é a lista oficial completa)
        try
        {
            var json = await http.GetStringAsync(RemoteUrl, ct).ConfigureAwait(false);
            var remote = TryParse(json);
            // The remote catalog is not assigned directly. It is written to the cache file only
            // when it has entries and differs from the cached text, and Compose reads it back from
            // disk.
            if (remote is { Softwares.Count: > 0 } && ReadCache() != json)
            {
                File.WriteAllText(AppPaths.CatalogCacheFile, json);
                Log.Info($"Catálogo atualizado pelo portal ({remote.Softwares.Count} softwares)");
            }
        }
        catch (Exception ex) { Log.Warn("catalogo.json do portal indisponível; mantendo o local", ex); }

        // 2º: a própria página do portal — descobre TODOS os softwares, inclusive novos
        try
        {
            // The page address comes from the previous composition, so a portal changed by the
            // catalog just downloaded only takes effect on the next refresh.
            var html = await http.GetStringAsync(Current.Portal, ct).ConfigureAwait(false);
            var found = PortalDiscovery.Parse(html, Current.Portal);
            if (found.Count > 0)
            {
                _discovered = found;
                PortalDiscovery.SaveCache(found);
                Log.Info($"Página do portal: {found.Count} software(s) — {string.Join(", ", found.Select(f => f.Name))}");
            }
            else
                Log.Warn("Nenhum software reconhecido na página do portal; mantendo a última lista");
        }
        catch (Exception ex) { Log.Warn("Página do portal indisponível; mantendo a última lista", ex); }

        Current = Compose();
        // The result is also true when the change came only from local files, for example a cache
        // that another process replaced.
        return Snapshot(Current) != before;     // algo mudou? a UI se redesenha
    }

    /// <summary>Assinatura do estado visível — detecta mudança inclusive em rodadas sem rede (cache local).</summary>
    private static string Snapshot(Catalog c) => JsonSerializer.Serialize(c, Json.Options);

    /// <summary>Catálogo embutido no assembly.</summary>
    public static Catalog LoadEmbedded()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("GaldeLio.Core.catalogo.json");
            if (stream is null) return new Catalog();
            return JsonSerializer.Deserialize<Catalog>(stream, Json.Options) ?? new Catalog();
        }
        catch (Exception ex)
        {
            Log.Error("Catálogo embutido inválido", ex);
            return new Catalog();
        }
    }

    public static Catalog? TryParse(string? json)
    {
        // Returns null for blank text, invalid JSON or a null result. Callers treat null as "no
        // catalog".
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var c = JsonSerializer.Deserialize<Catalog>(json, Json.Options);
            if (c is null) return null;
            // sem Id/Nome, a entrada é ignorada
            c.Softwares = c.Softwares.Where(s => !string.IsNullOrWhiteSpace(s.Id) && !string.IsNullOrWhiteSpace(s.Name)).ToList();
            return c;
        }
        catch (Exception ex)
        {
            Log.Warn("catalogo.json inválido", ex);
            return null;
        }
    }

    /// <summary>
    /// Entries are keyed by Id without regard to case, and remote entries overwrite embedded ones.
    /// For example, embedded "Foo" and remote "foo" become one entry, the remote one. Version is
    /// the higher of the two, and Portal is the remote value unless it is blank.
    /// </summary>
    public static Catalog Merge(Catalog embedded, Catalog remote)
    {
        var byId = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in embedded.Softwares) byId[s.Id] = s;
        foreach (var s in remote.Softwares) byId[s.Id] = s;   // remoto (portal) prevalece
        return new Catalog
        {
            Version = Math.Max(embedded.Version, remote.Version),
            Portal = string.IsNullOrWhiteSpace(remote.Portal) ? embedded.Portal : remote.Portal,
            Softwares = byId.Values.ToList()
        };
    }

    private static string? ReadCache()
    {
        // Any read failure returns null, so Compose falls back to the embedded catalog instead of
        // throwing.
        try { return File.Exists(AppPaths.CatalogCacheFile) ? File.ReadAllText(AppPaths.CatalogCacheFile) : null; }
        catch { return null; }
    }
}
