/*
 * Integration tests for the desktop-side services, each run inside a TempHome so the settings, XDG
 * folders and autostart files land in a throwaway directory. They check that settings persist,
 * that apps launch as executables or desktop entries, and that running processes are detected.
 * They also cover the autostart entry, version lookups over HTTP, single-instance locking and the
 * fatal-error fallback to stderr. Anything asynchronous is checked by polling with WaitFor.
 */
using System.Diagnostics;
using GaldeLio.Core.Detection;
using GaldeLio.Core.Models;
using GaldeLio.Core.Platform;
using GaldeLio.Core.Services;
using Xunit;

namespace GaldeLio.Tests;

public class ServicesTests
{
    /// <summary>
    /// Polls the condition every 100 ms until it holds or the deadline passes. It checks once more
    /// after the deadline, so a condition that becomes true during the last delay still counts.
    /// </summary>
    private static async Task<bool> WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < until)
        {
            if (condition()) return true;
            await Task.Delay(100);
        }
        return condition();
    }

    [Fact]
    public void SettingsStore_round_trips_and_survives_a_corrupt_file()
    {
        using var t = new TempHome();
        var store = new SettingsStore();
        store.Load().Favorites.Add("prisma");
        // A new store must see both the favorite and the count of 2, so RegisterLaunch saves the
        // whole settings object, including the favorite added to the loaded instance.
        store.RegisterLaunch("prisma");
        store.RegisterLaunch("prisma");

        var again = new SettingsStore().Load();
        Assert.Equal(new[] { "prisma" }, again.Favorites);
        Assert.Equal(2, again.Usage["prisma"].Count);
        Assert.NotNull(again.Usage["prisma"].LastUsed);

        // Invalid JSON makes Load fall back to defaults (no favorites, theme "escuro") instead of
        // throwing.
        File.WriteAllText(AppPaths.SettingsFile, "{ isto não é json");
        var defaults = new SettingsStore().Load();
        Assert.Empty(defaults.Favorites);
        Assert.Equal("escuro", defaults.Theme);
    }

    [Fact]
    public async Task AppLauncher_starts_executable_and_desktop_entry_and_reports_missing_file()
    {
        using var t = new TempHome();
        var marker = Path.Combine(t.Root, "marca.txt");
        // The script writes its first argument into the marker file, so the marker shows which
        // launch path ran it.
        var script = t.File("bin/grava.sh", $"#!/bin/sh\necho \"$1\" > '{marker}'\n", executable: true);

        var exe = AppLauncher.Launch(new DetectedApp { Name = "Grava", Path = script, Arguments = "executavel", Kind = LaunchKind.Executable });
        Assert.True(exe.Ok, exe.Message);
        Assert.True(await WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Trim() == "executavel"));

        var desktop = t.File("apps/grava.desktop", $"[Desktop Entry]\nType=Application\nName=Grava\nExec={script} atalho %U\n");
        // The desktop-entry launch runs the Exec line, and the script receives "atalho" as its
        // first argument.
        var entry = AppLauncher.Launch(new DetectedApp { Name = "Grava", Path = desktop, ExecLine = $"{script} atalho %U", Kind = LaunchKind.DesktopEntry });
        Assert.True(entry.Ok, entry.Message);
        Assert.True(await WaitFor(() => File.ReadAllText(marker).Trim() == "atalho"));

        // A path that does not exist is reported through the result, with a message containing
        // "não foi encontrado", rather than by an exception.
        var missing = AppLauncher.Launch(new DetectedApp { Name = "Prisma", Path = "/nao/existe/prisma", Kind = LaunchKind.Executable });
        Assert.False(missing.Ok);
        Assert.Contains("não foi encontrado", missing.Message);
    }

    [Fact]
    public async Task ProcessMonitor_sees_a_running_script_until_it_ends()
    {
        using var t = new TempHome();
        var script = t.File("bin/espera.sh", "#!/bin/bash\nsleep 30\n", executable: true);
        var app = new DetectedApp { Name = "Espera", Path = script };

        using var proc = Process.Start(script)!;
        Assert.True(await WaitFor(() => ProcessMonitor.IsRunning(app, ProcessMonitor.Snapshot())));
        // Killing the whole tree also ends the child sleep process, so no process is left to keep
        // the script visible to the monitor.
        proc.Kill(entireProcessTree: true);
        proc.WaitForExit();
        Assert.True(await WaitFor(() => !ProcessMonitor.IsRunning(app, ProcessMonitor.Snapshot())));
    }

    [Fact]
    public void Autostart_writes_and_removes_the_autostart_entry()
    {
        using var t = new TempHome();
        // This path lies under the XDG_CONFIG_HOME that TempHome set up, so enabling autostart
        // writes inside the temporary folder.
        var file = Path.Combine(t.Root, "home/.config/autostart/galdelio.desktop");

        Assert.False(Autostart.IsEnabled());
        Assert.True(Autostart.Set(true));
        Assert.True(Autostart.IsEnabled());
        var argv = DesktopEntry.ParseExec(DesktopEntry.Load(file)!.Exec);
        // The Exec line must end with "--minimizado", and its first argument must be an existing
        // file.
        Assert.Equal("--minimizado", argv[^1]);
        Assert.True(File.Exists(argv[0]));

        Assert.True(Autostart.Set(false));
        Assert.False(Autostart.IsEnabled());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task UpdateService_reads_published_versions()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        server.Files["/versao.txt"] = ("text/plain", "\nVersão 2.5.1\n");
        server.Files["/lixo.txt"] = ("text/html", "<html><body>erro</body></html>");
        server.Files["/download/"] = ("text/html", "<a href=\"prisma/\">EvvoTro Prisma 18.28</a>");
        using var updates = new UpdateService();

        // The version number is taken from inside "Versão 2.5.1". A 404 and an HTML page both give
        // null, and GetFirstVersionAsync skips failing URLs in order until one answers.
        Assert.Equal("2.5.1", await updates.GetRemoteVersionAsync(server.Base + "versao.txt"));
        Assert.Null(await updates.GetRemoteVersionAsync(server.Base + "nada.txt"));
        Assert.Null(await updates.GetRemoteVersionAsync(server.Base + "lixo.txt"));
        Assert.Equal("2.5.1", await updates.GetFirstVersionAsync(new[] { server.Base + "nada.txt", server.Base + "versao.txt" }));
        // The portal page is searched for the product name in link text, and the number after it
        // is returned; an unlisted product gives null.
        Assert.Equal("18.28", await updates.GetVersionFromPortalAsync(server.Base + "download/", "EvvoTro Prisma"));
        Assert.Null(await updates.GetVersionFromPortalAsync(server.Base + "download/", "EvvoTro Studio"));
    }

    [Fact]
    public void SingleInstance_second_start_is_refused_and_signals_the_first()
    {
        // A fresh GUID in the name keeps this mutex from clashing with a running app or another
        // test run.
        var name = "GaldeLio-teste-" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(name);
        Assert.True(first.TryAcquire());
        var shown = false;
        first.ActivationHandler = () => shown = true;

        using var second = new SingleInstance(name);
        // Outra thread: a dona do mutex poderia tomá-lo de novo.
        var acquired = true;
        var other = new Thread(() => acquired = second.TryAcquire());
        other.Start();
        other.Join();
        Assert.False(acquired);
        // SignalExisting runs the first instance's ActivationHandler before the assert below
        // checks it, so the flag is already set.
        Assert.True(second.SignalExisting());
        Assert.True(shown);
    }

    [Fact]
    public void FatalError_without_a_display_writes_the_message_to_standard_error()
    {
        using var t = new TempHome();
        // Como o xmessage de verdade sem tela: avisa e sai com 1.
        var xmessage = t.File("bin/xmessage", "#!/bin/sh\necho \"Error: Can't open display: $DISPLAY\" >&2\nexit 1\n", executable: true);
        // DISPLAY, PATH and stderr are process-wide, so the originals are saved here and restored
        // in the finally block even if Show throws.
        var (display, path) = (Environment.GetEnvironmentVariable("DISPLAY"), Environment.GetEnvironmentVariable("PATH"));
        var stderr = Console.Error;
        var captured = new StringWriter();
        Environment.SetEnvironmentVariable("DISPLAY", ":987");
        // Prepending the fake xmessage folder makes it win over any real xmessage on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(xmessage) + ":" + path);
        Console.SetError(captured);
        try { FatalError.Show(new InvalidOperationException("disco cheio")); }
        finally
        {
            Console.SetError(stderr);
            Environment.SetEnvironmentVariable("DISPLAY", display);
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // The stderr text must include both the message and the log path, and the log file must
        // record "Erro fatal".
        Assert.Contains("O GaldeLio encontrou um erro e precisa fechar.", captured.ToString());
        Assert.Contains(Log.FilePath, captured.ToString());
        Assert.Contains("Erro fatal", File.ReadAllText(Log.FilePath));
    }
}
