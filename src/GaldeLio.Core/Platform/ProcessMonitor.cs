using System.Diagnostics;
using System.Text;
using GaldeLio.Core.Models;

namespace GaldeLio.Core.Platform;

/// <summary>Quais softwares estão abertos agora, pelos caminhos dos processos em execução.</summary>
public static class ProcessMonitor
{
    private static StringComparer Comparer =>
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Caminhos dos executáveis em execução. No Linux entram também os caminhos da linha de
    /// comando: um script ou AppImage roda sob um interpretador.
    /// </summary>
    public static HashSet<string> Snapshot()
    {
        var paths = new HashSet<string>(Comparer);
        if (OperatingSystem.IsLinux())
        {
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out _)) continue;
                try
                {
                    if (new FileInfo(Path.Combine(dir, "exe")).LinkTarget is { } exe) paths.Add(exe);
                }
                catch { /* processo de outro usuário ou já encerrado */ }
                try
                {
                    var cmdline = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "cmdline")));
                    foreach (var arg in cmdline.Split('\0', StringSplitOptions.RemoveEmptyEntries))
                        if (arg.StartsWith('/')) paths.Add(arg);
                }
                catch { /* idem */ }
            }
            return paths;
        }
        foreach (var p in Process.GetProcesses())
        {
            try { if (p.MainModule?.FileName is { } file) paths.Add(file); }
            catch { /* sem acesso ao processo */ }
            finally { p.Dispose(); }
        }
        return paths;
    }

    public static bool IsRunning(DetectedApp app, IReadOnlySet<string> snapshot)
    {
        var path = app.ProcessPath ?? app.Path;
        return !string.IsNullOrEmpty(path) && snapshot.Contains(path);
    }
}
