/*
 * Main window that binds to its view model, persists its own size and position, and hides instead
 * of closing. The constructor gives the three app lists a shared item template and grid panel, and
 * wires search keys and the log box. Window events are routed through a view model that is
 * attached whenever the DataContext changes. Geometry changes restart a one-second timer, so
 * settings are written once after movement or resizing settles. Closing is cancelled and the
 * window hidden unless CloseAllowed was set first; BringToFront or RestoreHandler later bring it
 * back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GaldeLio.ViewModels;

namespace GaldeLio.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
        // Exceptions are swallowed so that a failure in the activity report can never escape a
        // pointer move.
        PointerMoved += (_, e) => { try { (DataContext as MainWindowViewModel)?.PointerActivity(); } catch { } };

        foreach (var name in new[] { "FavoritesList", "InstalledList", "AvailableList" })
        {
            var list = this.FindControl<ItemsControl>(name)!;
            list.ItemTemplate = AppItemTemplate;
            list.ItemsPanel = AppGridPanelTemplate;
        }
        var chips = this.FindControl<ListBox>("FilterChips")!;
        chips.ItemsPanel = new FuncTemplate<Panel?>(CreateHorizontalPanel);
        chips.ItemTemplate = new FuncDataTemplate<FilterOption>((_, _) => CreateTextItem());
        this.FindControl<TextBox>("SearchBox")!.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);
        var log = this.FindControl<TextBox>("JobLog")!;
        // Whenever the text changes, the caret moves to the end, so the box follows the newest
        // output.
        log.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) log.CaretIndex = log.Text?.Length ?? 0; };

        DataContextChanged += (_, _) => Attach(DataContext as MainWindowViewModel);
        Activated += (_, _) => _vm?.OnActivated();
        PositionChanged += (_, _) => ScheduleSaveWindow();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ClientSizeProperty) _vm?.UpdateLayout(ClientSize.Width);
            if (e.Property == ClientSizeProperty || e.Property == WindowStateProperty) ScheduleSaveWindow();
        };
        // The timer stops itself on its first tick, so each burst of changes produces exactly one
        // save.
        _saveWindowTimer.Tick += (_, _) => { _saveWindowTimer.Stop(); SaveWindow(); };
    }

    private MainWindowViewModel? _vm;
    /// <summary>
    /// Debounce timer: each ScheduleSaveWindow restarts it. For example, a drag that fires fifty
    /// position events saves only once, one second after the last event.
    /// </summary>
    private readonly DispatcherTimer _saveWindowTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>Liga a janela ao view model: seletor de arquivo, área de transferência, minimizar e janela salva.</summary>
    private void Attach(MainWindowViewModel? vm)
    {
        // Re-attaching the same instance would add every handler a second time, so it is ignored.
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm != null)
        {
            // Detaching the previous view model stops it from driving this window after a swap.
            _vm.AddCustomRequested -= OnAddCustomRequested;
            _vm.CopyToClipboardRequested -= CopyToClipboard;
            _vm.MinimizeRequested -= Minimize;
        }
        _vm = vm;
        if (vm == null) return;
        vm.AddCustomRequested += OnAddCustomRequested;
        vm.CopyToClipboardRequested += CopyToClipboard;
        vm.MinimizeRequested += Minimize;

        // The pattern also fails when Window is null, so a missing or zero-sized record leaves the
        // default geometry in place.
        if (vm.Settings.Window is { Width: > 0, Height: > 0 } saved)
        {
            Width = saved.Width;
            Height = saved.Height;
            var position = new PixelPoint(saved.X, saved.Y);
            // The saved position is applied only if a screen contains that point. Otherwise the
            // default startup location is kept.
            if (Screens.ScreenFromPoint(position) != null)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = position;
            }
            if (saved.Maximized) WindowState = WindowState.Maximized;
        }
        vm.UpdateLayout(Width);
    }

    private void OnAddCustomRequested() => OnAddCustomClick(this, new RoutedEventArgs());

    /// <summary>
    /// When no clipboard is available, a completed task is returned, so callers can always await
    /// the result.
    /// </summary>
    private Task CopyToClipboard(string text) => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    private void Minimize() => WindowState = WindowState.Minimized;

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // The handler runs in the tunnel phase; marking the key handled keeps the TextBox from
        // processing Enter or Escape itself.
        if (e.Key == Key.Enter) { _vm?.LaunchFirst(); e.Handled = true; }
        else if (e.Key == Key.Escape) { _vm?.ClearSearchCommand.Execute(null); e.Handled = true; }
    }

    private void ScheduleSaveWindow()
    {
        if (_vm == null || !IsVisible) return;
        _saveWindowTimer.Stop();
        _saveWindowTimer.Start();
    }

    /// <summary>Guarda tamanho, posição e se está maximizada (Settings.Window).</summary>
    private void SaveWindow()
    {
        // Minimized state is never saved, so restoring the window does not reuse tiny or
        // off-screen bounds.
        if (_vm == null || WindowState == WindowState.Minimized) return;
        var saved = _vm.Settings.Window ??= new GaldeLio.Core.Models.WindowState();
        saved.Maximized = WindowState == WindowState.Maximized;
        // When maximized, only the flag is updated, so the last normal bounds survive for
        // un-maximizing on the next run.
        if (WindowState == WindowState.Normal)
        {
            saved.Width = ClientSize.Width;
            saved.Height = ClientSize.Height;
            saved.X = Position.X;
            saved.Y = Position.Y;
        }
        _vm.SaveSettings();
    }

    /// <summary>
    /// Autoriza o fechamento real da janela (encerramento do app, atualização).
    /// Até então, o botão X apenas minimiza para a bandeja.
    /// </summary>
    public bool CloseAllowed { get; set; }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!CloseAllowed)
        {
            // O botão X (ou Alt+F4) só minimiza para a bandeja: a janela e o view model
            // continuam prontos para voltar pela bandeja ou por outra execução.
            e.Cancel = true;
            PointerReleased += RestoreHandler;
            // Saved directly because ScheduleSaveWindow does nothing once the window is no longer
            // visible.
            SaveWindow();
            Hide();
        }
        base.OnClosing(e);
    }

    /// <summary>Mostra a janela (bandeja ou outra instância do app), limpando o estado de minimizado.</summary>
    public void BringToFront()
    {
        Show();
        // Drops any pending one-shot restore so it cannot fire after the window has already been
        // shown.
        PointerReleased -= RestoreHandler;
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        if (DataContext is MainWindowViewModel vm) vm.OnRestored();
    }

    private void RestoreHandler(object? sender, PointerReleasedEventArgs e)
    {
        PointerReleased -= RestoreHandler;
        if (WindowState == WindowState.Minimized)
        {
            // Um ciclo de Dispatcher após o clique para a janela não tomar o foco
            // do clique da bandeja e voltar a esconder.
            Dispatcher.UIThread.Post(() =>
            {
                // State is checked again because it may change before the posted callback runs.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
                if (DataContext is MainWindowViewModel vm) vm.OnRestored();
            });
        }
    }
}
