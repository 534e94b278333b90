/*
 * Works out the per-user data directory once, keeps it in a static field, and builds the settings,
 * catalog cache, log and icon cache paths under it. DataDir, LogDir and IconCacheDir create their
 * folders on every read, so callers can write to them at once. Calling Override replaces the
 * cached directory for all later reads.
 */
using System;
using System.IO;

namespace GaldeLio.Core.Services;

public static class AppPaths
{
    private static string? _dataDir;

    /// <summary>Override do diretório de dados, para executar isolado do ambiente do usuário.</summary>
    public static void Override(string dir) => _dataDir = dir;

    public static string DataDir
    {
        get
        {
            // The first computed path is stored in the field, so later reads skip the folder
            // lookup.
            if (_dataDir is not null) return _dataDir;
            // Windows: LocalAppData\EvvoTro\GaldeLio; demais: <share dir>/GaldeLio
            var share = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            // If LocalApplicationData comes back empty, the code falls back to the user profile
            // plus ".local/share".
            if (string.IsNullOrEmpty(share))
                share = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            _dataDir = OperatingSystem.IsWindows()
                ? Path.Combine(share, "EvvoTro", "GaldeLio")
                : Path.Combine(share, "GaldeLio");
            Directory.CreateDirectory(_dataDir);
            return _dataDir;
        }
    }

    public static string SettingsFile => Path.Combine(DataDir, "config.json");
    public static string CatalogCacheFile => Path.Combine(DataDir, "catalogo.json");

    public static string LogDir
    {
        get { var d = Path.Combine(DataDir, "logs"); Directory.CreateDirectory(d); return d; }
    }

    public static string IconCacheDir
    {
        get { var d = Path.Combine(DataDir, "icones"); Directory.CreateDirectory(d); return d; }
    }

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Expande %VARS% (Windows) e ~.</summary>
    public static string Expand(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        var p = Environment.ExpandEnvironmentVariables(path.Trim());
        if (p == "~") return Home;
        // Only a leading "~" followed by a separator is expanded, so "~user/x" is left unchanged.
        // For example, "  ~/docs " is trimmed to "~/docs" and becomes Home combined with "docs".
        if (p.StartsWith("~/") || p.StartsWith("~\\")) p = Path.Combine(Home, p[2..]);
        return p;
    }
}
