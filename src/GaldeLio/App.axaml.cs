using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using GaldeLio.ViewModels;
using GaldeLio.Views;

namespace GaldeLio;

/// <summary>
/// Application entry for the UI: builds the single main window and view model and wires activation,
/// exit and error handling.
/// </summary>
public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // O ViewModel fica vivo durante toda a sessão: a instância única do app
            // traz ESTA janela para a frente em vez de recriar a interface.
            var vm = new MainWindowViewModel();
            // The view model is initialised before the window gets it as DataContext, so bindings
            // see a ready state.
            vm.Initialize();
            var window = new MainWindow { DataContext = vm };
            if (Program.StartMinimized) window.Opened += (_, _) => window.WindowState = WindowState.Minimized;
            desktop.MainWindow = window;

            // O app encerra quando a janela principal fecha de fato; ao sair,
            // o ViewModel é descartado.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The view model lives as long as the app and is disposed only on Exit, never when the
            // window is hidden.
            desktop.Exit += (_, _) => vm.Dispose();

            // Bandeja: o X só esconde a janela; daqui ela volta, e "Sair" encerra de fato.
            var open = new NativeMenuItem("Abrir o GaldeLio");
            open.Click += (_, _) => window.BringToFront();
            var quit = new NativeMenuItem("Sair");
            quit.Click += (_, _) => { window.CloseAllowed = true; desktop.Shutdown(); };
            var tray = new TrayIcon
            {
                Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GaldeLio/Assets/galdelio.png"))),
                ToolTipText = "GaldeLio",
                Menu = new NativeMenu { Items = { open, new NativeMenuItemSeparator(), quit } },
            };
            tray.Clicked += (_, _) => window.BringToFront();
            TrayIcon.SetIcons(this, new TrayIcons { tray });

            // Outra instância pediu para mostrar a janela: traz esta para a frente.
            if (Program.Instance != null)
                Program.Instance.ActivationHandler = () =>
                    Avalonia.Threading.Dispatcher.UIThread
                        .InvokeAsync(() => window.BringToFront())
                        .GetTask().Wait(TimeSpan.FromSeconds(3));

            // Rede de segurança: um erro inesperado na interface não pode derrubar o app
            // em silêncio — grava no log e avisa o usuário em vez de sumir de repente.
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                Core.Services.Log.Error("Erro na interface", e.Exception);
                // Marking the exception handled keeps the dispatcher running; the app stays open
                // after any UI error.
                e.Handled = true;
                try
                {
                    // The toast is best effort: if it throws inside this handler, the error is
                    // swallowed rather than raised again.
                    vm.Toast("Algo deu errado nesta ação. Os detalhes foram salvos no registro.", true);
                }
                catch { }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Aplica o tema da interface: "claro", "escuro" ou "sistema".</summary>
    public static void ApplyTheme(string theme)
    {
        if (Current == null) return;
        // Any value other than "claro" or "sistema", including null or a typo, falls back to Dark.
        Current.RequestedThemeVariant = theme switch
        {
            "claro" => Avalonia.Styling.ThemeVariant.Light,
            "sistema" => Avalonia.Styling.ThemeVariant.Default,
            _ => Avalonia.Styling.ThemeVariant.Dark
        };
    }

    /// <summary>Indica se a plataforma informa o tema do sistema como claro.</summary>
    public static bool IsSystemLight()
    {
        // Platform settings can be missing or throw on some systems; both cases report not light.
        try
        {
            var colors = Current?.PlatformSettings?.GetColorValues();
            return colors != null && colors.ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Light;
        }
        catch { return false; }
    }
}
