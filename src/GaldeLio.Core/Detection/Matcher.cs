using System.Diagnostics;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Detection;

/// <summary>
/// Heurística de identificação: dada a pista de um processo, pasta ou atalho,
/// decide se é um software "EvvoTro" monitorável e, se possível, em qual entrada
/// do catálogo ele se encaixa.
/// </summary>
public static class Matcher
{
    public static bool IsEvvoTro(string? text) =>
        TextUtil.Normalize(text).Contains("evvotro");

    /// <summary>A própria sede do monitor nunca deve aparecer como monitorável.</summary>
    public static bool IsSelf(string? nameOrFile)
    {
        // Testa o NOME do arquivo (sem extensão) e o texto inteiro, que pode ser
        // o nome de exibição.
        var file = TextUtil.Normalize(Path.GetFileNameWithoutExtension(nameOrFile ?? ""));
        // Matches when either the extensionless file name or the whole text normalizes to galdelio.
        var whole = TextUtil.Normalize(nameOrFile);
        return file == "galdelio" || whole == "galdelio";
    }

    /// <summary>Auxiliares do próprio software que não devem ser listados como tais.</summary>
    private static readonly string[] UtilityWords =
        { "unins", "uninstall", "desinstal", "updater", "atualizador", "update",
          "setup", "instalador", "createdump", "crashpad", "helper", "service",
          "servico", "agent", "agente" };

    private static readonly string[] UtilitySuffixes = { "cli", "console", "cmd" };

    public static bool IsUtility(string fileName)
    {
        var n = TextUtil.Normalize(Path.GetFileNameWithoutExtension(fileName));
        // Substring test, so a name containing one of these words anywhere counts as a utility.
        // Suffixes match only at the end.
        return UtilityWords.Any(w => n.Contains(w)) ||
               UtilitySuffixes.Any(w => n.EndsWith(w));
    }

    private static readonly string[] Browsers =
        { "chrome", "chrome_proxy", "msedge", "msedge_proxy", "brave", "brave_proxy", "firefox", "opera", "launcher", "vivaldi", "vivaldi_proxy", "chromium", "iexplore", "safari" };

    public static bool IsBrowser(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return false;

        // Splits on both separators so Windows paths are handled on any OS.
        var fileName = exePath.Split('\\', '/').Last();

        // Remove extensão .exe, mantém case original
        var cleanName = fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^4]
            : fileName;

        // Lowercase para comparar
        var normalized = cleanName.ToLowerInvariant();

        // Exact name comparison, with only a trailing .exe stripped.
        if (!Browsers.Contains(normalized)) return false;

        // "launcher" só conta como navegador quando está no caminho do Opera
        if (normalized == "launcher" &&
            !exePath.Contains("Opera", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Resolve o software de catálogo a partir de nome, executável e/ou arquivo.
    /// Prioriza igualdade exata por executável ou bundle; depois nome igual ao do
    /// software; por fim palavras-chave do nome.
    /// </summary>
    public static CatalogEntry? Match(Catalog catalog, string? displayName, string? fileName)
    {
        // Trailing separators are trimmed so "Foo.app/" yields "Foo.app" rather than an empty
        // name.
        var file = fileName == null ? null : Path.GetFileName(fileName.TrimEnd('/', '\\'));

        if (!string.IsNullOrEmpty(file))
        {
            foreach (var entry in catalog.Softwares)
            {
                var rule = entry.CurrentRule;
                if (rule == null) continue;
                // An exact executable or bundle name, ignoring case, needs no evvotro in the
                // name.
                if (rule.Executables.Any(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase)) ||
                    rule.Bundles.Any(x => string.Equals(x, file, StringComparison.OrdinalIgnoreCase)))
                    return entry;
            }
        }

        var name = TextUtil.Normalize(displayName);
        var fileNorm = TextUtil.Normalize(file == null ? null : Path.GetFileNameWithoutExtension(file));
        // The looser name and keyword tiers run only when evvotro appears in the name or the
        // file.
        if (!name.Contains("evvotro") && !fileNorm.Contains("evvotro")) return null;

        // Nome igual ao do software
        foreach (var entry in catalog.Softwares)
        {
            var target = TextUtil.Normalize(entry.Name);
            // Otherwise an empty catalog name would equal an empty display name.
            if (target.Length == 0) continue;
            // In each tier the first catalog entry in order wins.
            if (name == target || fileNorm == target) return entry;
        }

        // Palavras-chave
        foreach (var entry in catalog.Softwares)
        {
            foreach (var keyword in entry.Keywords)
            {
                var kw = TextUtil.Normalize(keyword);
                if (kw.Length < 4) continue; // evita casar palavras curtas indevidamente
                if (name.Contains(kw) || fileNorm.Contains(kw)) return entry;
            }
        }

        return null;
    }

    /// <summary>Lê versao.txt / VERSION de uma pasta, se existir.</summary>
    public static string? VersionFromFolder(string? dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        // List order sets priority. The first file whose first non-blank line cleans to a version
        // wins.
        foreach (var file in new[] { "versao.txt", "VERSION", "version.txt", "VERSAO" })
        {
            try
            {
                var path = Path.Combine(dir, file);
                if (!File.Exists(path)) continue;
                var text = File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                if (VersionUtil.Clean(text) is { } v) return v;
            }
            catch { /* sem permissão / binário inesperado */ }
        }
        return null;
    }

    /// <summary>
    /// Versão do executável (ProductVersion ou FileVersion do próprio arquivo ou do .dll
    /// de mesmo nome). Versões 0.0 e 0.0.0 são ignoradas.
    /// </summary>
    public static string? VersionFromBinary(string? file)
    {
        if (string.IsNullOrEmpty(file)) return null;
        try
        {
            // For /opt/x/App.exe this checks App.exe, then App.dll. An extensionless file is also
            // checked with .dll appended.
            var candidates = new List<string> { file };
            var alt = Path.ChangeExtension(file, ".dll");
            if (!string.Equals(alt, file, StringComparison.OrdinalIgnoreCase)) candidates.Add(alt);
            if (!Path.HasExtension(file)) candidates.Add(file + ".dll");

            foreach (var c in candidates)
            {
                if (!File.Exists(c)) continue;
                var info = FileVersionInfo.GetVersionInfo(c);
                var v = VersionUtil.Clean(info.ProductVersion) ?? VersionUtil.Clean(info.FileVersion);
                // 0.0 and 0.0.0 count as no version, and the next candidate is tried.
                if (v is not null && v != "0.0.0" && v != "0.0") return v;
            }
        }
        catch
        {
            // arquivo ilegível / permissão negada: ignora a pista em silêncio
        }
        return null;
    }

    /// <summary>
    /// Reúne pistas e retorna a mais informativa: diferente de 0.0.0 e de maior valor
    /// pela comparação de versões de VersionUtil.
    /// </summary>
    public static string? BestVersion(params string?[] candidates)
    {
        // Stays null when every candidate is empty or zero.
        string? best = null;
        foreach (var raw in candidates.Select(VersionUtil.Clean))
        {
            if (raw is null || raw == "0.0.0" || raw == "0.0") continue;
            if (best is null || VersionUtil.Compare(raw, best) > 0) best = raw;
        }
        return best;
    }

    public static IEnumerable<string> SafeDirs(string path)
    {
        // Non-recursive and eager. A missing or unreadable folder yields an empty list instead of
        // throwing.
        try { return Directory.Exists(path) ? Directory.GetDirectories(path) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    public static IEnumerable<string> SafeFiles(string path, string pattern = "*")
    {
        try { return Directory.Exists(path) ? Directory.GetFiles(path, pattern) : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
}
