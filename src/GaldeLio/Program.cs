using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using GaldeLio.Core.Services;

namespace GaldeLio;

internal static class Program
{
    /// <summary>Instância única — owned pelo app inteiro; saindo, libera o lock.</summary>
    public static Core.Platform.SingleInstance Instance { get; private set; } = null!;

    /// <summary>Se o usuário pediu pra começar minimizado (--minimizado),
    /// respeitado na abertura da janela do App.</summary>
    public static bool StartMinimized { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The flag may appear anywhere among the arguments and matches regardless of case; the
        // arguments are still passed unchanged to Avalonia below.
        StartMinimized = args.Any(a => string.Equals(a, "--minimizado",
                                                    StringComparison.OrdinalIgnoreCase));

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Only a terminating exception opens the fatal error screen; the rest are just logged.
            if (e.ExceptionObject is Exception ex && e.IsTerminating)
                Core.Platform.FatalError.Show(ex);
            else
                Log.Error("Erro não tratado", e.ExceptionObject as Exception);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Warn("Tarefa em segundo plano falhou", e.Exception);
            // Marking the exception observed keeps a failed background task from escalating into a
            // process crash.
            e.SetObserved();
        };

        Log.Info($"GaldeLio {UpdateService.CurrentVersion} iniciando — " +
                 $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}) — {Environment.ProcessPath}");

        Instance = new Core.Platform.SingleInstance("GaldeLio");
        if (!Instance.TryAcquire())
        {
            // When the lock is held but the holder doesn't answer, startup continues without the
            // lock so the user still gets a window.
            if (Instance.SignalExisting())
            {
                // Instância anterior viva: pediu pra ela abrir (ou voltar do tray) e sai limpo.
                Instance.Dispose();
                return 0;
            }
            // Lock tomado por um processo que não responde; segue em frente, sem derrubar o usuário.
            Log.Warn("Instância anterior sem resposta; abrindo uma nova janela");
        }

        // The finally releases the instance lock on every exit path, including a startup crash.
        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Core.Platform.FatalError.Show(ex);
            return 1;
        }
        finally
        {
            Instance.Dispose();
        }
    }

    /// <summary>
    /// Kept public and static so Avalonia design tooling can build the app without Main.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
