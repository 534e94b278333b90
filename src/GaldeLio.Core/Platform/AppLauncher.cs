using System.Diagnostics;
using GaldeLio.Core.Detection;
using GaldeLio.Core.Models;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Platform;

/// <summary>Abre programas, pastas e endereços. Nunca lança: toda falha vira uma mensagem.</summary>
public static class AppLauncher
{
    public static LaunchResult Launch(DetectedApp app)
    {
        try
        {
            switch (app.Kind)
            {
                case LaunchKind.DesktopEntry:
                {
                    if (!File.Exists(app.Path) && app.ExecLine is null) return Missing(app, app.Path);
                    var argv = DesktopEntry.ParseExec(app.ExecLine ?? DesktopEntry.Load(app.Path)?.Exec);
                    if (argv.Count == 0) return LaunchResult.Fail("O atalho do " + app.Name + " não diz qual programa abrir.");
                    var program = DesktopEntry.ResolveProgram(argv[0]);
                    if (program is null) return Missing(app, argv[0]);
                    var psi = new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = WorkDir(app.WorkingDirectory, program) };
                    foreach (var arg in argv.Skip(1)) psi.ArgumentList.Add(arg);
                    return Start(psi, app.Name);
                }
                case LaunchKind.MacBundle:
                {
                    if (!Directory.Exists(app.Path)) return Missing(app, app.Path);
                    var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                    psi.ArgumentList.Add(app.Path);
                    return Start(psi, app.Name);
                }
                case LaunchKind.ShellOpen:
                    return File.Exists(app.Path) ? OpenWithSystem(app.Path) : Missing(app, app.Path);
                default:
                {
                    var file = app.ProcessPath ?? app.Path;
                    if (!File.Exists(file)) return Missing(app, file);
                    var psi = new ProcessStartInfo(file)
                    {
                        Arguments = app.Arguments ?? "",
                        UseShellExecute = OperatingSystem.IsWindows(),
                        WorkingDirectory = WorkDir(app.WorkingDirectory, file),
                    };
                    return Start(psi, app.Name);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Falha ao abrir " + app.Name, ex);
            return LaunchResult.Fail("Não foi possível abrir o " + app.Name + ": " + ex.Message);
        }
    }

    /// <summary>Abre arquivo, pasta ou endereço com o programa padrão do sistema.</summary>
    public static LaunchResult OpenWithSystem(string pathOrUrl)
    {
        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows()) psi = new ProcessStartInfo(pathOrUrl) { UseShellExecute = true };
            else
            {
                var opener = OperatingSystem.IsMacOS() ? "open" : DesktopEntry.ResolveProgram("xdg-open");
                if (opener is null) return LaunchResult.Fail("Não há um programa para abrir " + pathOrUrl + " neste computador (xdg-open).");
                psi = new ProcessStartInfo(opener) { UseShellExecute = false };
                psi.ArgumentList.Add(pathOrUrl);
            }
            return Start(psi, pathOrUrl);
        }
        catch (Exception ex)
        {
            Log.Warn("Falha ao abrir " + pathOrUrl, ex);
            return LaunchResult.Fail("Não foi possível abrir " + pathOrUrl + ": " + ex.Message);
        }
    }

    /// <summary>Mostra o programa na pasta em que está instalado.</summary>
    public static LaunchResult RevealInFolder(DetectedApp app)
    {
        try
        {
            var target = OperatingSystem.IsLinux() ? app.ProcessPath ?? app.Path : app.Path;
            if (!File.Exists(target) && !Directory.Exists(target))
                return LaunchResult.Fail("A pasta do " + app.Name + " não existe mais.");
            if (OperatingSystem.IsWindows())
                return Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true }, app.Name);
            if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open") { UseShellExecute = false };
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(target);
                return Start(psi, app.Name);
            }
            return OpenWithSystem(Directory.Exists(target) ? target : Path.GetDirectoryName(target)!);
        }
        catch (Exception ex)
        {
            Log.Warn("Falha ao mostrar a pasta de " + app.Name, ex);
            return LaunchResult.Fail("Não foi possível mostrar a pasta do " + app.Name + ": " + ex.Message);
        }
    }

    private static LaunchResult Missing(DetectedApp app, string path) =>
        LaunchResult.Fail("O " + app.Name + " não foi encontrado em " + path + ". Ele pode ter sido desinstalado ou movido.");

    private static string WorkDir(string? preferred, string file) =>
        !string.IsNullOrWhiteSpace(preferred) && Directory.Exists(preferred) ? preferred : Path.GetDirectoryName(file) ?? "";

    private static LaunchResult Start(ProcessStartInfo psi, string what)
    {
        using var proc = Process.Start(psi);
        Log.Info("Aberto: " + what);
        return LaunchResult.Success();
    }
}
