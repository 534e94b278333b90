/*
 * Finds installed applications on Windows by running three independent scans and merging the
 * results into one list of DetectedApp records. The scans read uninstall entries in the registry,
 * .lnk shortcuts in the Start menu and desktop folders, and executables in well-known and
 * catalog-declared directories. Each scan runs in its own try/catch, so a failure is logged and
 * the remaining scans still run. All scans pass their results through Add, which keeps the first
 * record for a given path and argument pair, so the order registry, shortcuts, folders decides
 * which Id, Name and Source survive. ShellLink parses the binary .lnk format itself to give the
 * shortcut scan its target, arguments, working directory and icon location.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Detection;

/// <summary>Detecta os softwares EvvoTro no Windows: registro (Uninstall), atalhos do menu Iniciar e pastas conhecidas.</summary>
public sealed class WindowsDetector : IAppDetector
{
    public IReadOnlyList<DetectedApp> Detect(Catalog catalog)
    {
        var found = new List<DetectedApp>();
        // The OperatingSystem.IsWindows guard returns an empty list elsewhere, and it also lets
        // the platform analyzer accept the Windows-only registry calls below.
        if (!OperatingSystem.IsWindows()) return found;

        try { ScanRegistry(catalog, found); } catch (Exception ex) { Log.Warn("Falha ao ler o registro", ex); }
        try { ScanShortcuts(catalog, found); } catch (Exception ex) { Log.Warn("Falha ao ler atalhos", ex); }
        try { ScanFolders(catalog, found); } catch (Exception ex) { Log.Warn("Falha ao varrer pastas", ex); }
        return found;
    }

    /// <summary>
    /// This is a relative path, opened under each hive and view pair in ScanRegistry.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static void ScanRegistry(Catalog catalog, List<DetectedApp> found)
    {
        // Both 64-bit and 32-bit views of the machine and user hives are read, because 32-bit
        // installers register under the redirected view. A program listed in several views still
        // yields one record, because Add deduplicates by executable path.
        var views = new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Registry32),
        };

        foreach (var (hive, view) in views)
        {
            // The per-hive try lets an unreadable hive be logged and skipped without losing the
            // others. The inner try does the same for each subkey.
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallKey);
                if (uninstall is null) continue;

                foreach (var subName in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using var key = uninstall.OpenSubKey(subName);
                        if (key is null) continue;
                        // An entry is skipped when its DisplayName is missing, blank, or stored as
                        // a non-string registry type, because the pattern match fails in each
                        // case.
                        if (key.GetValue("DisplayName") is not string display || string.IsNullOrWhiteSpace(display)) continue;
                        // The skip applies only when SystemComponent is a DWORD (read back as int)
                        // equal to 1. Any other type or value keeps the entry.
                        if (key.GetValue("SystemComponent") is int sys && sys == 1) continue;

                        var publisher = key.GetValue("Publisher") as string;
                        // An entry passes if either its display name or its publisher looks like
                        // EvvoTro. The publisher may be null here.
                        if (!Matcher.IsEvvoTro(display) && !Matcher.IsEvvoTro(publisher)) continue;
                        if (Matcher.IsSelf(display)) continue;

                        // The first match uses only the display name, so ResolveExe can use that
                        // entry's known executable list. When the name alone finds nothing, the
                        // match is retried with the resolved path once an exe exists.
                        var entry = Matcher.Match(catalog, display, null);
                        var installLocation = key.GetValue("InstallLocation") as string;
                        var displayIcon = key.GetValue("DisplayIcon") as string;

                        var exe = ResolveExe(displayIcon, installLocation, entry, display);
                        // An uninstall entry with no resolvable executable produces no record,
                        // even when it matched the catalog.
                        if (exe is null) continue;
                        entry ??= Matcher.Match(catalog, display, exe);
                        // IsSelf is checked again on the resolved path, because the display-name
                        // check cannot see which file was picked.
                        if (Matcher.IsSelf(exe)) continue;

                        // Three version candidates are passed in this order: the registry
                        // DisplayVersion, the version taken from the folder name, and the version
                        // read from the file. BestVersion chooses among them.
                        var version = Matcher.BestVersion(
                            key.GetValue("DisplayVersion") as string,
                            Matcher.VersionFromFolder(Path.GetDirectoryName(exe)),
                            Matcher.VersionFromBinary(exe));

                        // Without a catalog entry, the Id is "x-" plus a hash of the exe path, so
                        // it stays tied to that path.
                        Add(found, new DetectedApp
                        {
                            Id = entry?.Id ?? "x-" + TextUtil.StableHash(exe),
                            Name = entry?.Name ?? CleanDisplayName(display),
                            Path = exe,
                            ProcessPath = exe,
                            WorkingDirectory = Path.GetDirectoryName(exe),
                            Version = version,
                            Kind = LaunchKind.Executable,
                            Source = "registro",
                            IconSource = exe,
                        });
                    }
                    catch (Exception ex) { Log.Warn("Entrada de registro ignorada: " + subName, ex); }
                }
            }
            catch (Exception ex) { Log.Warn($"Registro indisponível: {hive}/{view}", ex); }
        }
    }

    /// <summary>Nome do app sem sufixo de versão ("Prisma versão 18.28a" → "Prisma").</summary>
    private static string CleanDisplayName(string name)
    {
        // Markers are tried in the listed order, and the first qualifying hit returns. Example:
        // "Editor version 2.1" finds " version " at index 6, which is followed by '2', so the
        // result is "Editor".
        var n = name.Trim();
        foreach (var marker in new[] { " versão ", " versao ", " version ", " v" })
        {
            var i = n.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            // The marker must start after index 3 and be followed by a digit. "Movie viewer" is
            // not cut at " v" because 'i' follows it. "App v2" is kept whole because " v" starts
            // at index 3.
            if (i > 3 && i + marker.Length < n.Length && char.IsDigit(n[i + marker.Length]))
                return n[..i].Trim();
        }
        // "Nome 1.2.3"
        var m = Regex.Match(n, @"^(.*?\S)\s+v?\d+(\.\d+){1,3}$");
        // This is the fallback when no marker applies. "Tool 3.4.1" gives group 1 = "Tool". "Tool
        // 3" has no dotted part, so the regex fails and the name is returned unchanged.
        return m.Success ? m.Groups[1].Value.Trim() : n;
    }

    /// <summary>
    /// DisplayIcon is tried first, then a search of the install directory. The method returns null
    /// when neither yields an executable.
    /// </summary>
    private static string? ResolveExe(string? displayIcon, string? installLocation, CatalogEntry? entry, string displayName)
    {
        if (!string.IsNullOrWhiteSpace(displayIcon))
        {
            var icon = displayIcon.Trim().Trim('"');
            var comma = icon.LastIndexOf(',');
            // The trailing ",index" is removed only when the text after the last comma parses as
            // an int and the comma is past position 2. Example: "C:\App\a.exe,0" becomes
            // "C:\App\a.exe".
            if (comma > 2 && int.TryParse(icon[(comma + 1)..].Trim(), out _)) icon = icon[..comma].Trim().Trim('"');
            icon = AppPaths.Expand(icon);
            // The icon is returned directly only when it ends in .exe, exists on disk, and is not
            // flagged by IsUtility.
            if (icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon) && !Matcher.IsUtility(icon))
                return icon;
            // An existing icon file that was rejected, such as an .ico or a utility exe, supplies
            // its folder as the search directory, but only when InstallLocation was empty.
            if (string.IsNullOrWhiteSpace(installLocation) && File.Exists(icon))
                installLocation = Path.GetDirectoryName(icon);
        }
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            var dir = AppPaths.Expand(installLocation.Trim().Trim('"'));
            var found = FindExeInDir(dir, entry, displayName);
            if (found is not null) return found;
        }
        return null;
    }

    private static string? FindExeInDir(string dir, CatalogEntry? entry, string preferName)
    {
        if (!Directory.Exists(dir)) return null;

        // The catalog's relative executable paths are checked first, in list order, and the first
        // existing file wins before any guessing.
        if (entry?.Windows is not null)
        {
            foreach (var rel in entry.Windows.Executables)
            {
                var c = Path.Combine(dir, rel);
                if (File.Exists(c)) return c;
            }
        }

        var files = Matcher.SafeFiles(dir, "*.exe").Where(f => !Matcher.IsUtility(f) && !Matcher.IsSelf(f)).ToList();
        // With no candidate .exe files left after filtering, the method returns null before any
        // name normalization.
        if (files.Count == 0) return null;

        // The fallback order is: exact name match, then keyword, then any EvvoTro-looking file,
        // then a sole candidate. The largest file is picked only when a catalog entry is known.
        // Otherwise, with several candidates, the result is null.
        var target = TextUtil.Normalize(preferName);
        // Keywords shorter than 4 characters after normalization are dropped, so they never match
        // a file name. Without an entry, the keyword list is empty and that step finds nothing.
        var keywords = entry?.Keywords.Select(TextUtil.Normalize).Where(k => k.Length >= 4).ToList() ?? new();

        // 1) arquivo com o mesmo nome que o app; 2) palavra-chave no nome; 3) qualquer EvvoTro; 4) único; 5) maior
        return files.FirstOrDefault(f => TextUtil.Normalize(Path.GetFileNameWithoutExtension(f)) == target)
            ?? files.FirstOrDefault(f => keywords.Any(k => TextUtil.Normalize(Path.GetFileName(f)).Contains(k)))
            ?? files.FirstOrDefault(f => Matcher.IsEvvoTro(Path.GetFileName(f)))
            ?? (files.Count == 1 ? files[0]
                : entry is null ? null
                : files.OrderByDescending(f => new FileInfo(f).Length).First());
    }

    private static void ScanShortcuts(Catalog catalog, List<DetectedApp> found)
    {
        // Empty or missing folders are dropped. Duplicates are removed case-insensitively, so a
        // user folder and a common folder that resolve to the same path are scanned once.
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var root in roots)
        {
            // Shortcuts are collected from the root and from two directory levels below it.
            // Anything deeper is ignored.
            var links = new List<string>(Matcher.SafeFiles(root, "*.lnk"));
            foreach (var sub in Matcher.SafeDirs(root))
            {
                links.AddRange(Matcher.SafeFiles(sub, "*.lnk"));
                foreach (var sub2 in Matcher.SafeDirs(sub))
                    links.AddRange(Matcher.SafeFiles(sub2, "*.lnk"));
            }

            foreach (var link in links)
            {
                try
                {
                    var linkName = Path.GetFileNameWithoutExtension(link);
                    // Name filters run before the .lnk file is read, so ShellLink.Read only parses
                    // candidates.
                    if (Matcher.IsSelf(linkName) || Matcher.IsUtility(linkName)) continue;

                    // só segue atalhos de EvvoTro: pelo nome, pela pasta do atalho (ex.: Menu Iniciar\Programas\EvvoTro)
                    // ou por entrada conhecida do catálogo.
                    var linkFolder = Path.GetFileName(Path.GetDirectoryName(link)) ?? "";
                    // Only the immediate parent folder name is tested, not the full path.
                    bool folderIsEvvoTro = Matcher.IsEvvoTro(linkFolder);
                    // Shortcuts are followed only when the link name, its folder, or a catalog
                    // match points to EvvoTro.
                    if (!Matcher.IsEvvoTro(linkName) && !folderIsEvvoTro && Matcher.Match(catalog, linkName, null) is null)
                        continue;

                    // Read returns null when parsing fails or no target is found. In either case
                    // target stays null and the loop continues, so sl is non-null past the next
                    // check.
                    var sl = ShellLink.Read(link);
                    var target = sl?.Target;
                    if (string.IsNullOrEmpty(target) || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(target)) continue;
                    if (Matcher.IsSelf(target) || Matcher.IsUtility(target)) continue;

                    // atalho apontando para um navegador = app web (ex.: Prisma Web). Sem uso do navegador.
                    bool browserTarget = Matcher.IsBrowser(target);
                    // A browser target is not passed to the matcher, so the browser's own path
                    // cannot decide the match. The second attempt adds a "EvvoTro " prefix to the
                    // link name.
                    var entry = Matcher.Match(catalog, linkName, browserTarget ? null : target)
                             ?? Matcher.Match(catalog, "EvvoTro " + linkName, browserTarget ? null : target);
                    if (entry is null && !Matcher.IsEvvoTro(linkName))
                    {
                        // An unmatched shortcut is kept only when its folder is EvvoTro, or when
                        // its non-browser target looks like EvvoTro.
                        if ((browserTarget || !Matcher.IsEvvoTro(target)) && !folderIsEvvoTro) continue;
                    }

                    // The shortcut's working directory is used only when it exists on disk.
                    // Otherwise the target's folder is used.
                    var workdir = !string.IsNullOrWhiteSpace(sl!.WorkingDirectory) && Directory.Exists(sl.WorkingDirectory)
                        ? sl.WorkingDirectory : Path.GetDirectoryName(target);
                    // Blank arguments become null, which Add treats the same as having no
                    // arguments.
                    var args = string.IsNullOrWhiteSpace(sl.Arguments) ? null : sl.Arguments;

                    var iconSource = ResolveIconLocation(sl.IconLocation);

                    // The fallback Id hashes the target together with the arguments, so two
                    // shortcuts to one exe with different arguments get distinct Ids and both
                    // survive Add. For browser targets, ProcessPath and Version stay null.
                    Add(found, new DetectedApp
                    {
                        Id = entry?.Id ?? "x-" + TextUtil.StableHash(target + "|" + args),
                        Name = entry?.Name ?? CleanDisplayName(linkName),
                        Path = target,
                        ProcessPath = browserTarget ? null : target,
                        Arguments = args,
                        WorkingDirectory = workdir,
                        Version = browserTarget ? null : Matcher.BestVersion(Matcher.VersionFromFolder(Path.GetDirectoryName(target)), Matcher.VersionFromBinary(target)),
                        Kind = LaunchKind.Executable,
                        Source = browserTarget ? "app web" : "atalho",
                        IconSource = iconSource ?? (browserTarget ? null : target),
                    });
                }
                catch (Exception ex) { Log.Warn("Atalho ignorado: " + link, ex); }
            }
        }
    }

    private static void ScanFolders(Catalog catalog, List<DetectedApp> found)
    {
        var roots = new List<string>();
        // This local Add shadows the static Add inside this method. It only builds the root list,
        // skipping blank, missing, or case-insensitively duplicate paths.
        void Add(string? r) { if (!string.IsNullOrWhiteSpace(r) && Directory.Exists(r) && !roots.Contains(r, StringComparer.OrdinalIgnoreCase)) roots.Add(r); }

        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        Add(Path.Combine(local, "Programs"));
        // LocalApplicationData is added after its Programs subfolder, so both are scanned, each
        // one level deep.
        Add(local);
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        Add(@"C:\EvvoTro");

        // pastas declaradas no catálogo (relativas e absolutas)
        foreach (var entry in catalog.Softwares)
        {
            // Catalog-declared folders are searched before the roots, whether or not they lie
            // under a root. The entry's name is used as the preferred file name.
            foreach (var folder in entry.Windows?.Folders ?? new List<string>())
            {
                var dir = AppPaths.Expand(folder);
                var exe = FindExeInDir(dir, entry, entry.Name);
                if (exe is not null) AddFromExe(catalog, found, exe, entry, "pasta do catálogo");
            }
        }

        foreach (var root in roots)
        {
            foreach (var dir in Matcher.SafeDirs(root))
            {
                var dirName = Path.GetFileName(dir);
                var norm = TextUtil.Normalize(dirName);

                // contêiner "EvvoTro" / "EvvoTro Ltda": entra e olha os subdiretórios
                if (norm is "evvotro" or "tcloudltda")
                {
                    // For a container folder, each subfolder is checked instead of the container
                    // itself. A container is one whose normalized name equals one of the two
                    // listed values.
                    foreach (var sub in Matcher.SafeDirs(dir)) CheckDir(catalog, found, sub);
                    continue;
                }
                // Any other folder whose normalized name contains "evvotro" is checked directly.
                if (norm.Contains("evvotro")) { CheckDir(catalog, found, dir); continue; }

                // pasta direta cujo nome bate com um app do catálogo (sem exigir "evvotro")
                foreach (var entry in catalog.Softwares)
                {
                    // Entries without Windows data have no executable list to try, so they are
                    // skipped.
                    if (entry.Windows is null) continue;
                    // Here a keyword alone is enough, without "evvotro" in the folder name. The
                    // break stops at the first executable for this entry only, and other entries
                    // are still checked.
                    if (!entry.Keywords.Any(k => norm.Contains(TextUtil.Normalize(k)))) continue;
                    foreach (var rel in entry.Windows.Executables)
                    {
                        var candidate = Path.Combine(dir, rel);
                        if (File.Exists(candidate)) { AddFromExe(catalog, found, candidate, entry, "pasta"); break; }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each catalog entry's known executables are tried first. The first one found is recorded and
    /// returns immediately, so a folder gives at most one catalog-based record and skips the guess.
    /// </summary>
    private static void CheckDir(Catalog catalog, List<DetectedApp> found, string dir)
    {
        if (Matcher.IsSelf(Path.GetFileName(dir))) return;
        // executáveis conhecidos do catálogo
        foreach (var entry in catalog.Softwares)
        {
            foreach (var rel in entry.Windows?.Executables ?? new List<string>())
            {
                var candidate = Path.Combine(dir, rel);
                if (File.Exists(candidate)) { AddFromExe(catalog, found, candidate, entry, "pasta"); return; }
            }
        }
        // melhor esforço: pela pasta, mas só registra se o nome da pasta OU o executável parecerem EvvoTro
        var folderEntry = Matcher.Match(catalog, Path.GetFileName(dir), null);
        // The folder name is the preferred file name. Without a folder entry, several candidates
        // that miss on name and on IsEvvoTro make FindExeInDir return null.
        var exe = FindExeInDir(dir, folderEntry, Path.GetFileName(dir));
        if (exe is null || Matcher.IsSelf(exe)) return;
        // Guessed executables are recorded only when the folder matched the catalog or the file
        // name looks like EvvoTro.
        bool trusted = folderEntry is not null || Matcher.IsEvvoTro(Path.GetFileName(exe));
        // When the folder itself matched nothing, one more match is tried with the exe path. If
        // that also fails, AddFromExe falls back to a hashed Id.
        if (trusted) AddFromExe(catalog, found, exe, folderEntry ?? Matcher.Match(catalog, Path.GetFileName(dir), exe), "pasta");
    }

    /// <summary>
    /// Unlike the registry and shortcut paths, the fallback name comes from TextUtil.PrettyName of
    /// the exe, not from CleanDisplayName.
    /// </summary>
    private static void AddFromExe(Catalog catalog, List<DetectedApp> found, string exe, CatalogEntry? entry, string source)
    {
        var dir = Path.GetDirectoryName(exe);
        Add(found, new DetectedApp
        {
            Id = entry?.Id ?? "x-" + TextUtil.StableHash(exe),
            Name = entry?.Name ?? TextUtil.PrettyName(exe),
            Path = exe,
            ProcessPath = exe,
            WorkingDirectory = dir,
            Version = Matcher.BestVersion(Matcher.VersionFromFolder(dir), Matcher.VersionFromBinary(exe)),
            Kind = LaunchKind.Executable,
            Source = source,
            IconSource = exe,
        });
    }

    private static void Add(List<DetectedApp> found, DetectedApp app)
    {
        // The duplicate key is the path compared case-insensitively plus the arguments compared
        // exactly, with null counted as empty.
        var existing = found.FirstOrDefault(a =>
            string.Equals(a.Path, app.Path, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Arguments ?? "", app.Arguments ?? "", StringComparison.Ordinal));
        if (existing is not null)
        {
            // mesmo executável: se o atalho definiu um ícone personalizado,
            // ele vale mais que o ícone "achado" via registro/pasta.
            if ((app.Source is "atalho" or "app web") && app.IconSource is not null
                && !string.Equals(app.IconSource, app.Path, StringComparison.OrdinalIgnoreCase))
            {
                // Only IconSource is taken from the later record. Id, Name, Source and Version of
                // the first record stay. Example: a registry record for an exe, followed by a
                // shortcut whose icon is a separate .ico, switches the icon to that .ico.
                existing.IconSource = app.IconSource;
            }
            return;
        }
        found.Add(app);
    }

    // ------------------------------------------------------------------------ ícone do atalho

    /// <summary>ICON_LOCATION do .lnk é "caminho,índice". Resolve para o arquivo do ícone.</summary>
    private static string? ResolveIconLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location)) return null;
        var path = location.Trim().Trim('"');
        int index = 0;
        var comma = path.LastIndexOf(',');
        // A nonzero index is kept. Example: an existing "\"C:\App\a.exe\",2" becomes
        // "C:\App\a.exe,2", while ",0" gives the plain path.
        if (comma > 2 && int.TryParse(path[(comma + 1)..].Trim(), out var i)) { index = i; path = path[..comma].Trim().Trim('"'); }
        path = AppPaths.Expand(path);
        // A missing icon file returns null, so the caller falls back to the target exe, or to null
        // for browser targets.
        if (!File.Exists(path)) return null;
        // se o ícone apontar para o navegador (caso comum em atalhos web), ignora: vale o ícone do alvo ou o do portal.
        if (Matcher.IsBrowser(path)) return null;
        return index != 0 ? $"{path},{index}" : path;
    }
}

/// <summary>
/// Leitor mínimo de arquivos .lnk (Shell Link) apenas para obter o destino, argumentos, pasta de trabalho
/// e o ícone. Evita dependência de COM/IWshRuntimeLibrary.
/// </summary>
public sealed class ShellLink
{
    /// <summary>
    /// These are the LinkFlags bits tested against the flags word of the header. Sections appear in
    /// the file in the order in which they are read below.
    /// </summary>
    private const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8,
                       HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

    /// <summary>
    /// The setters are private, so only Read fills these values, from a single parse.
    /// </summary>
    public string? Target { get; private set; }
    public string? WorkingDirectory { get; private set; }
    public string? Arguments { get; private set; }
    public string? IconLocation { get; private set; }

    public static ShellLink? Read(string file)
    {
        try
        {
            var d = File.ReadAllBytes(file);
            // A file shorter than the fixed header, or whose first field is not the header size,
            // is rejected.
            if (d.Length < 0x4C || BitConverter.ToUInt32(d, 0) != 0x4C) return null;  // assinatura HeaderSize
            var flags = BitConverter.ToUInt32(d, 0x14);
            int pos = 0x4C;
            var link = new ShellLink();

            // The ID list is skipped without parsing: its 2-byte size prefix plus that many bytes.
            if ((flags & HasLinkTargetIdList) != 0) pos += 2 + BitConverter.ToUInt16(d, pos);

            if ((flags & HasLinkInfo) != 0)
            {
                // The LinkInfo size covers the whole block, so pos moves to start + size even when
                // no path is extracted from it.
                int start = pos, size = BitConverter.ToInt32(d, start);
                int linkInfoHeaderSize = BitConverter.ToInt32(d, start + 4);
                uint linkInfoFlags = BitConverter.ToUInt32(d, start + 8);
                // A target is taken only from a local base path. A LinkInfo without that flag
                // leaves Target null, unless the relative path supplies one later.
                if ((linkInfoFlags & 1) != 0)  // VolumeIDAndLocalBasePath
                {
                    string? local = null, suffix = null;
                    // A header of at least 36 bytes is needed for the two Unicode offset fields at
                    // +28 and +32 to exist.
                    if (linkInfoHeaderSize >= 36)
                    {
                        // header estendido: os caminhos em UTF-16 têm prioridade sobre os ANSI
                        int localBaseOffsetUnicode = BitConverter.ToInt32(d, start + 28);
                        int commonPathSuffixOffsetUnicode = BitConverter.ToInt32(d, start + 32);
                        if (localBaseOffsetUnicode > 0) local = ReadUnicodeZ(d, start + localBaseOffsetUnicode);
                        if (commonPathSuffixOffsetUnicode > 0) suffix = ReadUnicodeZ(d, start + commonPathSuffixOffsetUnicode);
                    }
                    if (string.IsNullOrEmpty(local))
                    {
                        // These are the ANSI offsets at +16 (local base path) and +24 (common
                        // suffix), used when no Unicode path was read.
                        local = ReadAnsiZ(d, start + BitConverter.ToInt32(d, start + 16));
                        suffix = ReadAnsiZ(d, start + BitConverter.ToInt32(d, start + 24));
                    }
                    // The suffix is appended to the local base with exactly one backslash between
                    // them.
                    link.Target = string.IsNullOrEmpty(suffix) ? local
                        : (local!.EndsWith('\\') ? local + suffix : local + "\\" + suffix);
                }
                pos = start + size;
            }

            bool unicode = (flags & IsUnicode) != 0;
            string? ReadString()
            {
                // The length prefix counts characters, so Unicode strings take twice as many
                // bytes.
                int n = BitConverter.ToUInt16(d, pos); pos += 2;
                int bytes = unicode ? n * 2 : n;
                string s = unicode ? Encoding.Unicode.GetString(d, pos, bytes) : Encoding.Latin1.GetString(d, pos, bytes);
                pos += bytes;
                return s;
            }

            string? relative = null;
            // The name string is read and discarded only to advance pos, because each later string
            // starts where the previous one ended.
            if ((flags & HasName) != 0) ReadString();
            if ((flags & HasRelativePath) != 0) relative = ReadString();
            if ((flags & HasWorkingDir) != 0) link.WorkingDirectory = ReadString();
            if ((flags & HasArguments) != 0) link.Arguments = ReadString();
            if ((flags & HasIconLocation) != 0) link.IconLocation = ReadString();

            // The relative path is used only when LinkInfo gave no target. It is resolved against
            // the .lnk file's own folder.
            if (string.IsNullOrEmpty(link.Target) && !string.IsNullOrEmpty(relative))
            {
                var dir = Path.GetDirectoryName(file) ?? "";
                link.Target = Path.GetFullPath(Path.Combine(dir, relative.Replace('\\', Path.DirectorySeparatorChar)));
            }
            if (link.Target is not null) link.Target = Environment.ExpandEnvironmentVariables(link.Target);
            // A link without a target returns null. Any exception, including a read past the end
            // of the data, also returns null through the catch.
            return link.Target is null ? null : link;
        }
        catch { return null; }
    }

    private static string ReadAnsiZ(byte[] d, int offset)
    {
        // An offset of 0 or beyond the data means absent and gives an empty string. Reading stops
        // at the first zero byte or at the end of the data.
        if (offset <= 0 || offset >= d.Length) return "";
        int end = offset; while (end < d.Length && d[end] != 0) end++;
        return Encoding.Latin1.GetString(d, offset, end - offset);
    }

    private static string ReadUnicodeZ(byte[] d, int offset)
    {
        if (offset <= 0 || offset >= d.Length) return "";
        int end = offset;
        while (end + 1 < d.Length && (d[end] != 0 || d[end + 1] != 0)) end += 2;
        return Encoding.Unicode.GetString(d, offset, end - offset);
    }
}
