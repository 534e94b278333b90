/*
 * Finds application bundles on macOS by listing ".app" folders one level under the standard
 * Applications folders and any catalog folders. For each bundle it reads Info.plist for the name,
 * identifier, executable, icon and version. Inspect matches the bundle to the catalog and drops
 * anything unrelated to evvotro or belonging to the monitor itself. A bundle that throws is logged
 * and skipped. ReadPlist keeps only the top-level string values of an XML plist.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Detection;

/// <summary>
/// macOS: varre /Applications, ~/Applications e as pastas mapeadas no catálogo,
/// lendo o Info.plist de cada ".app" para obter nome, bundle id e ícone.
/// </summary>
public sealed class MacDetector : IAppDetector
{
    /// <summary>
    /// A bundle whose CFBundleIdentifier equals this value, ignoring case, is never listed.
    /// </summary>
    private const string OwnBundleId = "app.prilatra.galdelio";

    /// <summary>
    /// When null, the four default folders are used. Catalog Mac folders are appended in either
    /// case.
    /// </summary>
    private readonly IReadOnlyList<string>? _roots;

    public MacDetector(IReadOnlyList<string>? roots = null)
    {
        _roots = roots;
    }

    public IReadOnlyList<DetectedApp> Detect(Catalog catalog)
    {
        var found = new List<DetectedApp>();
        var home = AppPaths.Home;

        // ToList copies any supplied list, so appending catalog folders leaves the caller's list
        // unchanged.
        var roots = _roots?.ToList() ?? new List<string>
        {
            "/Applications",
            "/Applications/EvvoTro",
            Path.Combine(home, "Applications"),
            Path.Combine(home, "Applications", "EvvoTro")
        };
        foreach (var entry in catalog.Softwares)
            foreach (var f in entry.Mac?.Folders ?? new List<string>())
                roots.Add(AppPaths.Expand(f));

        foreach (var root in roots.Distinct())
        {
            // Only direct children are examined. A bundle in a subfolder is found only when that
            // subfolder is itself a root, such as /Applications/EvvoTro.
            foreach (var dir in Matcher.SafeDirs(root).Where(d => d.EndsWith(".app", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    Inspect(catalog, found, dir);
                }
                catch (Exception ex)
                {
                    Log.Warn("Pacote ignorado: " + dir, ex);
                }
            }
        }

        return found;
    }

    private static void Inspect(Catalog catalog, List<DetectedApp> found, string app)
    {
        var bundleFile = Path.GetFileName(app);
        // A missing, binary or unreadable plist gives an empty dictionary, and every value then
        // falls back below.
        var plist = ReadPlist(Path.Combine(app, "Contents", "Info.plist"));

        plist.TryGetValue("CFBundleDisplayName", out var display);
        plist.TryGetValue("CFBundleName", out var bundle);
        plist.TryGetValue("CFBundleIdentifier", out var ident);

        // With no display name and no bundle name, "Foo.app" gives "Foo".
        var displayName = display ?? bundle ?? Path.GetFileNameWithoutExtension(bundleFile);
        // The identifier is tried as a second display name, so the name and keyword tiers can also
        // match on it.
        var match = Matcher.Match(catalog, displayName, bundleFile) ?? Matcher.Match(catalog, ident, bundleFile);

        var looksEvvoTro = match != null || Matcher.IsEvvoTro(displayName) || Matcher.IsEvvoTro(ident) || Matcher.IsEvvoTro(bundleFile);
        if (!looksEvvoTro) return;

        if (Matcher.IsSelf(displayName) || Matcher.IsSelf(Path.GetFileNameWithoutExtension(bundleFile)) ||
            string.Equals(ident, OwnBundleId, StringComparison.OrdinalIgnoreCase)) return;

        var contents = Path.Combine(app, "Contents", "MacOS");
        plist.TryGetValue("CFBundleExecutable", out var execName);
        var executable = execName != null ? Path.Combine(contents, execName) : null;
        if (executable == null || !File.Exists(executable))
        {
            // Falls back to the first extensionless file in Contents/MacOS, then to any file
            // there. The result is null if that folder is empty or missing.
            executable = Matcher.SafeFiles(contents, "*").FirstOrDefault(f => !Path.HasExtension(f))
                         ?? Matcher.SafeFiles(contents, "*").FirstOrDefault();
        }

        // Ícone .icns do bundle
        string? icon = null;
        if (plist.TryGetValue("CFBundleIconFile", out var iconFile) && !string.IsNullOrWhiteSpace(iconFile))
        {
            // CFBundleIconFile may omit the extension. For example, "AppIcon" becomes
            // "AppIcon.icns".
            if (!iconFile.EndsWith(".icns", StringComparison.OrdinalIgnoreCase)) iconFile += ".icns";
            var candidate = Path.Combine(app, "Contents", "Resources", iconFile);
            if (File.Exists(candidate)) icon = candidate;
        }
        icon ??= Matcher.SafeFiles(Path.Combine(app, "Contents", "Resources"), "*.icns").FirstOrDefault();

        plist.TryGetValue("CFBundleShortVersionString", out var shortVersion);
        plist.TryGetValue("CFBundleVersion", out var bundleVersion);
        // The plist short version wins over CFBundleVersion, and version files in Contents/MacOS
        // and Contents/Resources come last.
        var version = VersionUtil.Clean(shortVersion) ?? VersionUtil.Clean(bundleVersion)
                      ?? Matcher.VersionFromFolder(contents) ?? Matcher.VersionFromFolder(Path.Combine(app, "Contents", "Resources"));

        // Keeps a bundle that is reachable through two differently spelled roots from being added
        // twice.
        if (found.Any(a => string.Equals(a.Path, app, StringComparison.Ordinal))) return;

        found.Add(new DetectedApp
        {
            Id = match?.Id ?? "x-" + TextUtil.StableHash(app),
            Name = match?.Name ?? TextUtil.PrettyName(displayName),
            Path = app,
            ProcessPath = executable,
            Version = version,
            Kind = LaunchKind.MacBundle,
            Source = "aplicativo",
            IconSource = icon
        });
    }

    /// <summary>Lê um plist XML simples (chaves de nível superior do dict raiz).</summary>
    public static Dictionary<string, string> ReadPlist(string file)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(file)) return dict;

            // plist binário não é suportado; XML cobre a maioria dos apps Electron/Swift
            using (var head = File.OpenRead(file))
            {
                var buf = new byte[6];
                // Binary plists start with the "bplist" magic bytes. They are not parsed and give
                // an empty dictionary.
                if (head.Read(buf, 0, 6) == 6 && System.Text.Encoding.ASCII.GetString(buf) == "bplist")
                    return dict;
            }

            // The plist DOCTYPE is neither processed nor fetched, so reading needs no network
            // access or DTD file.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            using var reader = XmlReader.Create(file, settings);
            var doc = XDocument.Load(reader);
            var root = doc.Root?.Element("dict");
            if (root == null) return dict;

            var children = root.Elements().ToList();
            // Children are read as key/value pairs. A key followed by a non-string value such as
            // <true/> or <array> is skipped. If a key repeats, the later one wins.
            for (var i = 0; i + 1 < children.Count; i++)
            {
                if (children[i].Name.LocalName != "key") continue;
                var value = children[i + 1];
                if (value.Name.LocalName == "string")
                    dict[children[i].Value] = value.Value;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Info.plist ilegível: " + file, ex);
        }
        return dict;
    }
}
