using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GaldeLio.ViewModels;

namespace GaldeLio.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
        PointerMoved += (_, e) => { try { (DataContext as MainWindowViewModel)?.PointerActivity(); } catch { } };
    }

    /// <summary>
    /// Autoriza o fechamento real da janela (encerramento do app, atualização).
    /// Até então, o botão X apenas minimiza para a bandeja.
    /// </summary>
    public bool CloseAllowed { get; set; }

    /// <summary>
    /// Hiding instead of closing keeps the window and view model alive until CloseAllowed is set
    /// true.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!CloseAllowed)
        {
            // O botão X (ou Alt+F4) só minimiza para a bandeja: servidor e janela
            // continuam prontos para receber as peças dos outros computadores.
            e.Cancel = true;
            // Arms a one-shot restore on the next pointer release while hidden; BringToFront
            // removes it so it never fires twice.
            PointerReleased += RestoreHandler;
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>Mostra a janela (bandeja ou outra instância do app), limpando o estado de minimizado.</summary>
    public void BringToFront()
    {
        Show();
        // Unsubscribing here keeps a later pointer release from restoring the window a second
        // time.
        PointerReleased -= RestoreHandler;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        if (DataContext is MainWindowViewModel vm) vm.OnRestored();
    }

    private void RestoreHandler(object? sender, PointerReleasedEventArgs e)
    {
        // Removed first so the handler runs at most once per hide.
        PointerReleased -= RestoreHandler;
        if (WindowState == WindowState.Minimized)
        {
            // Um ciclo de Dispatcher após o clique para a janela não tomar o foco
            // do clique da bandeja e voltar a esconder.
            Dispatcher.UIThread.Post(() =>
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                if (DataContext is MainWindowViewModel vm) vm.OnRestored();
            });
        }
    }
}
