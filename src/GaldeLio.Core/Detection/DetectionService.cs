using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Detection;

/// <summary>Roda o detector deste sistema e acrescenta os programas adicionados pelo usuário.</summary>
public sealed class DetectionService
{
    public IReadOnlyList<DetectedApp> Detect(Catalog catalog, IEnumerable<CustomApp> customApps)
    {
        // Any system that is neither Windows nor macOS gets the Linux detector.
        IAppDetector detector = OperatingSystem.IsWindows() ? new WindowsDetector()
            : OperatingSystem.IsMacOS() ? new MacDetector()
            : new LinuxDetector();
        var found = detector.Detect(catalog).ToList();
        // Custom apps go after the detected ones, and no duplicate check is made against the
        // detected list.
        foreach (var custom in customApps) found.Add(FromCustom(custom));
        return found;
    }

    private static DetectedApp FromCustom(CustomApp custom)
    {
        var path = custom.Path;
        var dir = Path.GetDirectoryName(path);
        var app = new DetectedApp
        {
            Id = custom.Id,
            Name = custom.Name,
            Path = path,
            Arguments = custom.Arguments,
            WorkingDirectory = dir,
            IsCustom = true,
            Source = "adicionado",
            Kind = LaunchKind.Executable,
        };
        // The extension is lowercased first, so ".DESKTOP" is handled like ".desktop".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".desktop")
        {
            var entry = DesktopEntry.Load(path);
            var argv = DesktopEntry.ParseExec(entry?.Exec);
            var program = argv.Count > 0 ? DesktopEntry.ResolveProgram(argv[0]) : null;
            var programDir = program is null ? null : Path.GetDirectoryName(program);
            app.Kind = LaunchKind.DesktopEntry;
            app.ExecLine = entry?.Exec;
            app.ProcessPath = program;
            // This replaces the file's folder set above. The Path key wins over the resolved
            // program folder, and with neither the value is null.
            app.WorkingDirectory = !string.IsNullOrWhiteSpace(entry?.WorkDir) ? entry.WorkDir : programDir;
            app.IconSource = IconLocator.ResolveLinuxIcon(entry?.Icon, programDir);
        }
        else if (ext == ".app")
        {
            app.Kind = LaunchKind.MacBundle;
            // ProcessPath stays null when Info.plist has no CFBundleExecutable.
            if (MacDetector.ReadPlist(Path.Combine(path, "Contents", "Info.plist")).TryGetValue("CFBundleExecutable", out var exe))
                app.ProcessPath = Path.Combine(path, "Contents", "MacOS", exe);
            // Takes the first .icns found in Resources, or null when there is none.
            app.IconSource = Matcher.SafeFiles(Path.Combine(path, "Contents", "Resources"), "*.icns").FirstOrDefault();
        }
        else if (ext is ".lnk" or ".url")
        {
            app.Kind = LaunchKind.ShellOpen;
            // No ProcessPath is set for these. The file itself serves as the icon only on Windows.
            app.IconSource = OperatingSystem.IsWindows() ? path : null;
        }
        else
        {
            app.ProcessPath = path;
            app.IconSource = OperatingSystem.IsWindows() ? path : IconLocator.ResolveLinuxIcon(null, dir);
        }
        return app;
    }
}
