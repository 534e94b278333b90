/*
 * Finds installed software on Linux in two passes that fill one shared result list. First it reads
 * .desktop shortcuts from the XDG application folders and the Flatpak export folders, then it
 * scans common install folders for executables. The shortcut pass matches each entry to the
 * catalog by X-EvvoTro-Id first and then by Matcher's heuristics. The folder pass goes through
 * CheckDir, which picks an executable, and AddExe, which adds it. Shortcuts run first, so AddExe
 * drops folder hits whose real path or catalog id a shortcut already produced.
 */
using System.IO;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Detection;

/// <summary>
/// Linux: resolve atalhos ".desktop" (caminho padrão para apps instalados no host)
/// e, como plano B, varre pastas comuns verificando execuções/AppImage.
/// </summary>
public sealed class LinuxDetector : IAppDetector
{
    /// <summary>
    /// When null, DefaultDesktopDirs is recomputed on every Detect call, so changes to the XDG
    /// variables take effect.
    /// </summary>
    private readonly IReadOnlyList<string>? _desktopDirs;
    /// <summary>
    /// When null, ScanFolders uses its built-in root list. A supplied list replaces that list
    /// entirely.
    /// </summary>
    private readonly IReadOnlyList<string>? _folderRoots;

    public LinuxDetector(IReadOnlyList<string>? desktopDirs = null, IReadOnlyList<string>? folderRoots = null)
    {
        _desktopDirs = desktopDirs;
        _folderRoots = folderRoots;
    }

    /// <summary>
    /// Each pass is guarded on its own. A failure is logged, and entries added before the exception
    /// are kept. The other pass still runs.
    /// </summary>
    public IReadOnlyList<DetectedApp> Detect(Catalog catalog)
    {
        var found = new List<DetectedApp>();

        try { ScanDesktopEntries(catalog, found); }
        catch (Exception ex) { Log.Warn("Falha ao ler atalhos .desktop", ex); }

        try { ScanFolders(catalog, found); }
        catch (Exception ex) { Log.Warn("Falha ao varrer pastas", ex); }

        return found;
    }

    /// <summary>
    /// Search order follows XDG precedence: the user data home, then each XDG_DATA_DIRS entry, then
    /// user and system Flatpak exports. Distinct keeps the first occurrence. With both variables
    /// unset this gives ~/.local/share/applications, /usr/local/share/applications,
    /// /usr/share/applications and the two Flatpak folders.
    /// </summary>
    public static IReadOnlyList<string> DefaultDesktopDirs()
    {
        var home = AppPaths.Home;
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(dataHome)) dataHome = Path.Combine(home, ".local", "share");

        var dataDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
        if (string.IsNullOrWhiteSpace(dataDirs)) dataDirs = "/usr/local/share:/usr/share";

        var dirs = new List<string> { Path.Combine(dataHome, "applications") };
        // RemoveEmptyEntries drops empty segments, so "/a::/b" gives two folders, not one that
        // points at "applications" in the current directory.
        dirs.AddRange(dataDirs.Split(':', StringSplitOptions.RemoveEmptyEntries)
                              .Select(d => Path.Combine(d, "applications")));
        dirs.Add(Path.Combine(dataHome, "flatpak", "exports", "share", "applications"));
        dirs.Add("/var/lib/flatpak/exports/share/applications");
        return dirs.Distinct().ToList();
    }

    private void ScanDesktopEntries(Catalog catalog, List<DetectedApp> found)
    {
        // The key is the bare file name, not the path, compared case-sensitively. A foo.desktop in
        // an earlier folder hides any foo.desktop in a later one, which matches XDG override
        // order.
        var seenFiles = new HashSet<string>(StringComparer.Ordinal);

        foreach (var desktopDir in _desktopDirs ?? DefaultDesktopDirs())
        {
            // .desktop da raiz e de subpastas (menu agrupado: dir/evvotro/evvotro.desktop)
            var files = Matcher.SafeFiles(desktopDir, "*.desktop").ToList();
            // Only one level of subfolders is searched.
            foreach (var sub in Matcher.SafeDirs(desktopDir)) files.AddRange(Matcher.SafeFiles(sub, "*.desktop"));

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                // A duplicate file name is skipped before it is parsed.
                if (!seenFiles.Add(fileName)) continue;

                var entry = DesktopEntry.Load(file);
                // Skips files that fail to load, entries that are not applications, and hidden
                // entries.
                if (entry == null || !entry.IsApplication || entry.IsHidden) continue;

                var argv = DesktopEntry.ParseExec(entry.Exec);
                // An empty or unparsable Exec gives no argv, and nothing can be launched from it.
                if (argv.Count == 0) continue;

                var program = argv[0];
                var programFile = Path.GetFileName(program);

                // 1) Vínculo EXPLÍCITO do pacote: X-EvvoTro-Id aponta o software de forma
                //    inequívoca, mesmo com Nome e programa personalizados.
                CatalogEntry? match = null;
                var evvotroId = entry.Get("X-EvvoTro-Id");
                if (!string.IsNullOrWhiteSpace(evvotroId))
                {
                    // The id comparison ignores case. An id that matches no software leaves match
                    // null, and the heuristic runs next.
                    match = catalog.Softwares
                        .FirstOrDefault(s => string.Equals(s.Id, evvotroId, StringComparison.OrdinalIgnoreCase));
                }

                // 2) Fallback heurístico por nome/executável/arquivo
                match ??= Matcher.Match(catalog, entry.Name, programFile);

                // A shortcut is kept on a catalog match or on any mention of evvotro. A present
                // X-EvvoTro-Id also counts even when it matched no catalog entry.
                var looksEvvoTro = match != null
                    || Matcher.IsEvvoTro(entry.Name)
                    || Matcher.IsEvvoTro(entry.Exec)
                    || Matcher.IsEvvoTro(fileName)
                    || evvotroId != null;
                if (!looksEvvoTro) continue;
                // The self check comes after the relevance check, so the monitor's own shortcut is
                // dropped even when it mentions evvotro.
                if (Matcher.IsSelf(entry.Name) || Matcher.IsSelf(programFile) ||
                    Matcher.IsSelf(Path.GetFileNameWithoutExtension(fileName))) continue;

                // Resolve binário e diretório reais (o Exec costuma apontar para /usr/bin/<cmd>,
                // que é um link simbólico para o programa de verdade)
                var resolved = DesktopEntry.ResolveProgram(program);
                // folder is the directory of the program as resolved, before symlinks are
                // followed. RealDir below gives the target's directory, and both are tried for a
                // version file.
                var folder = resolved != null ? Path.GetDirectoryName(resolved) : null;

                // Unmatched shortcuts get an "x-" id derived from the .desktop path. ProcessPath
                // falls back from the symlink target, to the resolved program, to the raw argv[0].
                found.Add(new DetectedApp
                {
                    // Id do catálogo para que a RESTAURAÇÃO saiba qual entrada materializar
                    Id = match?.Id ?? "x-" + TextUtil.StableHash(file),
                    Name = match?.Name ?? entry.Name ?? TextUtil.PrettyName(programFile),
                    Path = file,
                    ExecLine = entry.Exec,
                    ProcessPath = RealPath(resolved) ?? resolved ?? program,
                    WorkingDirectory = !string.IsNullOrWhiteSpace(entry.WorkDir) ? entry.WorkDir : RealDir(resolved),
                    // Versão publicada no pacote vence a heurística
                    Version = VersionUtil.Clean(entry.Get("X-EvvoTro-Version"))
                              ?? Matcher.VersionFromFolder(folder)
                              ?? Matcher.VersionFromFolder(RealDir(resolved))
                              ?? Matcher.VersionFromBinary(RealPath(resolved)),
                    Kind = LaunchKind.DesktopEntry,
                    Source = "atalho .desktop",
                    IconSource = IconLocator.ResolveLinuxIcon(entry.Icon, RealDir(resolved))
                });
            }
        }
    }

    /// <summary>
    /// Catalog folders are checked first, then directories found by name under each root.
    /// </summary>
    private void ScanFolders(Catalog catalog, List<DetectedApp> found)
    {
        var home = AppPaths.Home;
        var roots = _folderRoots?.ToList() ?? new List<string>
        {
            "/opt",
            "/opt/evvotro",
            Path.Combine(home, ".local", "share"),
            Path.Combine(home, ".local", "opt"),
            Path.Combine(home, "opt"),
            Path.Combine(home, "Applications"),
            "/usr/local/lib"
        };

        // Pelo caminho padrão do pacote
        foreach (var entry in catalog.Softwares)
        {
            // Catalog folders are checked first and without a evvotro name requirement.
            foreach (var rawFolder in entry.Linux?.Folders ?? new List<string>())
            {
                // Only catalog folders that exist after expansion are checked.
                var folder = AppPaths.Expand(rawFolder);
                if (Directory.Exists(folder)) CheckDir(catalog, found, folder, requireEvvoTro: false);
            }
        }

        // Por semelhança no nome: pastas de 1º nível e dentro da pasta "evvotro"
        foreach (var root in roots.Distinct())
        {
            foreach (var dir in Matcher.SafeDirs(root))
            {
                // The decision is made on the normalized last path segment. For example,
                // /opt/EvvoTro-Studio is tested as its normalized folder name.
                var norm = TextUtil.Normalize(Path.GetFileName(dir));
                // A folder qualifies if its name contains evvotro or any catalog keyword. Unlike
                // Matcher.Match, no minimum keyword length applies here.
                var interesting = norm.Contains("evvotro") ||
                                  catalog.Softwares.Any(e => e.Keywords.Any(k => norm.Contains(TextUtil.Normalize(k))));
                if (!interesting) continue;
                if (norm == "galdelio") continue; // a sede costuma vir instalada ao lado

                // A folder matched only by keyword may yield only a catalog executable. The
                // generic search below needs evvotro in the folder name.
                CheckDir(catalog, found, dir, requireEvvoTro: !norm.Contains("evvotro"));

                // Um nível abaixo (ex.: /opt/evvotro/<software>)
                if (norm == "evvotro")
                {
                    // Children of /opt/evvotro are reached both from the "/opt" root and as
                    // first-level folders of the "/opt/evvotro" root. AddExe's duplicate checks
                    // keep them from being listed twice.
                    foreach (var sub in Matcher.SafeDirs(dir))
                        CheckDir(catalog, found, sub, requireEvvoTro: false);
                }
            }
        }
    }

    /// <summary>
    /// Adds at most one app per directory and stops at the first hit. dir, dir/bin and dir/app are
    /// searched in that order.
    /// </summary>
    private static void CheckDir(Catalog catalog, List<DetectedApp> found, string dir, bool requireEvvoTro)
    {
        if (Matcher.IsSelf(Path.GetFileName(dir))) return;

        var candidates = new[] { dir, Path.Combine(dir, "bin"), Path.Combine(dir, "app") };

        // 1) Execução conhecida do catálogo (prioridade alta)
        foreach (var entry in catalog.Softwares)
        {
            foreach (var execName in entry.Linux?.Executables ?? new List<string>())
            {
                foreach (var cand in candidates)
                {
                    var exe = Path.Combine(cand, execName);
                    // The file must exist and carry at least one execute bit.
                    if (!File.Exists(exe) || !IsExecutable(exe)) continue;
                    AddExe(found, exe, entry);
                    // Returns even when AddExe rejects the file as a duplicate, so the generic
                    // search below does not run for this directory.
                    return;
                }
            }
        }

        if (requireEvvoTro) return;

        // 2) Qualquer executável EvvoTro no diretório (generaliza para versões novas)
        foreach (var cand in candidates)
        {
            // Only evvotro-named executables pass, excluding utilities and the monitor. Each must
            // have no extension, a .AppImage extension or a .sh extension. OrderBy sorts false
            // before true and is stable, so of foo-evvotro.sh and foo-evvotro.AppImage the
            // AppImage wins.
            var exe = Matcher.SafeFiles(cand, "*")
                             .Where(f => Matcher.IsEvvoTro(Path.GetFileName(f)))
                             .Where(IsExecutable)
                             .Where(f => !Matcher.IsUtility(f) && !Matcher.IsSelf(f))
                             .Where(f => !Path.HasExtension(f) ||
                                         f.EndsWith(".AppImage", StringComparison.OrdinalIgnoreCase) ||
                                         f.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                             // Scripts .sh ficam por último
                             .OrderBy(f => f.EndsWith(".sh", StringComparison.OrdinalIgnoreCase))
                             .FirstOrDefault();
            if (exe != null)
            {
                // The catalog match uses the folder name as the display name. Match reduces the
                // executable path to its file name.
                AddExe(found, exe, Matcher.Match(catalog, Path.GetFileName(dir), exe));
                return;
            }
        }
    }

    private static void AddExe(List<DetectedApp> found, string exe, CatalogEntry? entry)
    {
        // Duplicates are found by fully resolved path, so a symlink and its target count as one
        // app.
        var real = RealPath(exe) ?? exe;

        // Já detectado pelo caminho real ou pelo mesmo software
        if (found.Any(a => string.Equals(RealPath(a.ProcessPath) ?? a.ProcessPath, real, StringComparison.Ordinal)))
            return;
        // Catalog apps are also unique by id. Apps with a null entry are kept apart only by path.
        if (entry != null && found.Any(a => a.Id == entry.Id)) return;

        // The working directory and version lookup use the executable's own folder, not the
        // symlink target's.
        var folder = Path.GetDirectoryName(exe);
        found.Add(new DetectedApp
        {
            Id = entry?.Id ?? "x-" + TextUtil.StableHash(exe),
            Name = entry?.Name ?? TextUtil.PrettyName(exe),
            Path = exe,
            ProcessPath = real,
            WorkingDirectory = folder,
            Version = Matcher.VersionFromFolder(folder) ?? Matcher.VersionFromBinary(real),
            Kind = LaunchKind.Executable,
            Source = "pasta",
            IconSource = IconLocator.ResolveLinuxIcon(null, folder)
        });
    }

    public static bool IsExecutable(string file)
    {
        try
        {
            // On Windows there are no Unix mode bits, so every file is accepted.
            if (OperatingSystem.IsWindows()) return true;
            var mode = File.GetUnixFileMode(file);
            // Any one of the user, group or other execute bits is enough. Whether the current user
            // may run the file is not checked.
            return (mode & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for an empty path or a missing file. On an I/O error it returns the input
    /// unchanged, so callers still get a usable path.
    /// </summary>
    private static string? RealPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            // ResolveLinkTarget gives null for a regular file, and the file's full path is used
            // then. With returnFinalTarget it follows a chain of links to the end.
            return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? info.FullName;
        }
        catch { return path; }
    }

    private static string? RealDir(string? path)
    {
        var real = RealPath(path);
        return real == null ? null : Path.GetDirectoryName(real);
    }
}
