/*
 * Runs the main launcher window. It loads saved preferences and the bundled catalog, then scans
 * the machine for catalog and user-added programs on a worker thread. The scan results are merged
 * into item view models, which are shown through the Favorites, Installed and Available
 * collections. Every change to search, filter, sort, hidden items or favorites goes through
 * BuildFilters and ApplyFilter: these rebuild the filter chips and sync the three collections in
 * place. Dispatcher timers poll running processes every 4 seconds, re-read the remote catalog and
 * version info every 3 hours, and hide toasts. Installs and updates become jobs that run one at a
 * time and end with a re-scan that confirms the result; nothing scans or polls until Initialize
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GaldeLio.Core.Detection;
using GaldeLio.Core.Models;
using GaldeLio.Core.Platform;
using GaldeLio.Core.Services;

namespace GaldeLio.ViewModels;

/// <summary>
/// Owns the settings store, the catalog, detection and update services, and three UI-thread timers.
/// Dispose stops the timers and disposes only the update service.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// _store.Current is the live settings object. Setters mutate it and call Save right away, so
    /// each preference change is persisted on its own.
    /// </summary>
    private readonly SettingsStore _store = new();
    private readonly CatalogService _catalog = new();
    private readonly DetectionService _detection = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// All three timers are DispatcherTimers, so their Tick handlers run on the UI thread and can
    /// touch the observable collections directly.
    /// </summary>
    private readonly DispatcherTimer _runningTimer;
    private readonly DispatcherTimer _updateTimer;
    private readonly DispatcherTimer _toastTimer;

    /// <summary>
    /// Holds every item from the last Rebuild: installed, available and hidden alike. The three
    /// visible collections are filtered views of it, and the count properties scan it on each read.
    /// </summary>
    private List<AppItemViewModel> _all = new();
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked. RefreshAsync sets it to 1 for the
    /// length of a scan, and other code polls it in 200 ms steps to wait for a running scan to end.
    /// </summary>
    private int _refreshing;
    private string _searchText = "";
    private FilterOption? _selectedFilter;
    private int _sortIndex;
    private bool _isGridView = true;
    private bool _isBusy;
    private bool _showAvailable = true;
    private bool _isCompact;
    private bool _isNarrow;
    private bool _isSettingsOpen;
    private int _themeIndex;
    private bool _minimizeOnLaunch;
    private bool _startWithSystem;
    /// <summary>
    /// MinValue makes the first OnActivated see a scan that is far more than 20 seconds old, so
    /// activation always triggers a scan until one has completed.
    /// </summary>
    private DateTime _lastScan = DateTime.MinValue;
    /// <summary>
    /// Starting at MinValue means the first manual refresh always re-reads the remote catalog,
    /// because the elapsed minutes are far above the 2-minute threshold.
    /// </summary>
    private DateTime _lastPortalRead = DateTime.MinValue;
    private string? _launcherUpdateVersion;
    private string _toastText = "";
    private bool _isToastVisible;
    private bool _toastIsError;
    /// <summary>
    /// Filled lazily by Greeting. Because ??= is used, the lookup is retried on every read for as
    /// long as it returns null.
    /// </summary>
    private string? _firstName;
    /// <summary>
    /// Update count from the previous item check. A toast appears only when the new count is
    /// higher: after 2, a count of 3 toasts. After 3, a count of 1 stays silent and lowers the
    /// baseline to 1.
    /// </summary>
    private int _notifiedUpdates;
    /// <summary>
    /// Stops a second ProcessQueueAsync loop from starting while one is still draining the queue; a
    /// later call simply returns.
    /// </summary>
    private bool _queueRunning;
    private bool _showInstallerWindow;
    private InstallJobViewModel? _currentJob;
    /// <summary>
    /// The job shown in the job dialog; setting it to null closes the dialog through
    /// IsJobDialogOpen.
    /// </summary>
    private InstallJobViewModel? _shownJob;

    public ObservableCollection<AppItemViewModel> Favorites { get; } = new();
    public ObservableCollection<AppItemViewModel> Installed { get; } = new();
    public ObservableCollection<AppItemViewModel> Available { get; } = new();
    public ObservableCollection<FilterOption> Filters { get; } = new();

    public event Action? MinimizeRequested;
    /// <summary>
    /// This view model has no clipboard access of its own. CopyAsync awaits whichever handler the
    /// view attaches here.
    /// </summary>
    public event Func<string, Task>? CopyToClipboardRequested;

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ToggleViewCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public RelayCommand OpenSettingsCommand { get; }
    public RelayCommand CloseSettingsCommand { get; }
    public RelayCommand OpenPortalCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand RestoreHiddenCommand { get; }
    public RelayCommand UpdateLauncherCommand { get; }
    public RelayCommand CopyInstallCommand { get; }
    public RelayCommand CheckUpdatesCommand { get; }
    public RelayCommand ClearSearchCommand { get; }
    public RelayCommand AddCustomCommand { get; }

    public event Action? AddCustomRequested;

    public string LauncherVersion => UpdateService.CurrentVersion;
    public string AboutText => "GaldeLio " + LauncherVersion;
    public bool IsWindows => OperatingSystem.IsWindows();
    /// <summary>
    /// Any OS that is neither Windows nor macOS is reported as Linux.
    /// </summary>
    public string PlatformName => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    public string Greeting
    {
        get
        {
            // Uses local time. Hour 11 gives the first greeting, hours 12 to 17 the second, and 18
            // or later the third. The value is computed on each read, so it only changes when the
            // property is raised again.
            var h = DateTime.Now.Hour;
            var saudacao = h < 12 ? "Bom dia" : h < 18 ? "Boa tarde" : "Boa noite";
            _firstName ??= UserInfo.FirstName();
            return string.IsNullOrEmpty(_firstName) ? saudacao : $"{saudacao}, {_firstName}";
        }
    }

    public string SearchText
    {
        get => _searchText;
        // Null becomes an empty string, so HasSearch and ApplyFilter never see null. The filter
        // runs only when the text actually changes.
        set { if (Set(ref _searchText, value ?? "")) { Raise(nameof(HasSearch)); ApplyFilter(); } }
    }

    public bool HasSearch => _searchText.Length > 0;

    public FilterOption? SelectedFilter
    {
        get => _selectedFilter;
        // Null is ignored, so the selection can only be replaced, never cleared. BuildFilters
        // writes the backing field directly when it picks a fallback chip.
        set { if (value != null && Set(ref _selectedFilter, value)) ApplyFilter(); }
    }

    public int SortIndex
    {
        get => _sortIndex;
        set
        {
            // The clamped value is what gets compared. Setting 5 while the index is already 2
            // changes nothing. Index 1 and 2 are stored under their own names; anything else is
            // stored as "nome", and Initialize maps unknown stored names back to 0.
            if (!Set(ref _sortIndex, Math.Clamp(value, 0, 2))) return;
            _store.Current.Sort = _sortIndex switch { 1 => "uso", 2 => "recentes", _ => "nome" };
            _store.Save();
            ApplyFilter();
        }
    }

    public bool IsGridView
    {
        get => _isGridView;
        set
        {
            // Layout metrics and the tooltip all depend on the view mode, so they are re-raised
            // before the choice is persisted as "grade" or "lista".
            if (!Set(ref _isGridView, value)) return;
            Raise(nameof(IsListView));
            Raise(nameof(ItemMinWidth));
            Raise(nameof(ItemSpacing));
            Raise(nameof(ViewToggleTip));
            _store.Current.ViewMode = value ? "grade" : "lista";
            _store.Save();
        }
    }

    public bool IsListView => !_isGridView;
    public string ViewToggleTip => _isGridView ? "Ver em lista" : "Ver em grade";

    /// <summary>Largura mínima dos cards: no widget compacto a lista vira uma coluna só (como no launcher real).</summary>
    public double ItemMinWidth => _isGridView ? (_isNarrow ? 220 : 272) : 100_000;
    /// <summary>
    /// Like ItemMinWidth, this depends on both _isGridView and _isNarrow, which is why both setters
    /// raise it. In list mode the minimum width of 100,000 forces each card onto its own row.
    /// </summary>
    public double ItemSpacing => _isGridView ? (_isNarrow ? 12 : 16) : 8;

    public bool IsBusy
    {
        get => _isBusy;
        // IsEmpty is always false while busy, so it is re-raised whenever a scan starts or ends.
        private set { if (Set(ref _isBusy, value)) Raise(nameof(IsEmpty)); }
    }

    /// <summary>
    /// ContentMargin and CompactSearchPadding read both the compact and narrow flags, so each
    /// flag's setter raises them.
    /// </summary>
    public bool IsCompact { get => _isCompact; private set { if (Set(ref _isCompact, value)) { Raise(nameof(IsWide)); Raise(nameof(ContentMargin)); Raise(nameof(CompactSearchPadding)); } } }
    public bool IsWide => !_isCompact;
    public bool IsNarrow { get => _isNarrow; private set { if (Set(ref _isNarrow, value)) { Raise(nameof(IsNotNarrow)); Raise(nameof(ItemMinWidth)); Raise(nameof(ItemSpacing)); Raise(nameof(ContentMargin)); Raise(nameof(HeroPadding)); Raise(nameof(CompactSearchPadding)); } } }
    public bool IsNotNarrow => !_isNarrow;

    /// <summary>Margem do conteúdo, com recuo maior nas laterais.</summary>
    public Thickness ContentMargin => _isNarrow ? new Thickness(14, 4, 14, 28) : _isCompact ? new Thickness(22, 6, 22, 32) : new Thickness(32, 8, 32, 40);

    /// <summary>Busca no widget compacto: encostada no topo, com um pouco de respiro na altura.</summary>
    public Thickness CompactSearchPadding => _isNarrow ? new Thickness(14, 0, 14, 10) : new Thickness(22, 0, 22, 10);

    /// <summary>Padding do cabeçalho, proporcional à janela.</summary>
    public Thickness HeroPadding => _isNarrow ? new Thickness(20, 20) : new Thickness(32, 28);

    /// <summary>
    /// Espaço da barra de título para a área do app. No Windows é preciso desviar dos
    /// botões de janela à direita; no macOS do widget compacto dos semáforos à esquerda.
    /// </summary>
    public Thickness TitleBarPadding =>
        OperatingSystem.IsWindows() ? new Thickness(20, 0, 146, 0) :
        OperatingSystem.IsMacOS() ? new Thickness(86, 0, 20, 0) :
        new Thickness(20, 0, 16, 0);

    /// <summary>
    /// Open state only; unlike the other toggles it is not persisted.
    /// </summary>
    public bool IsSettingsOpen { get => _isSettingsOpen; set => Set(ref _isSettingsOpen, value); }

    public int ThemeIndex
    {
        get => _themeIndex;
        set
        {
            // Same clamp-then-compare rule as SortIndex. The theme is saved first, then applied
            // using the stored name, and then the dark flag and tooltip are refreshed.
            if (!Set(ref _themeIndex, Math.Clamp(value, 0, 2))) return;
            _store.Current.Theme = _themeIndex switch { 1 => "claro", 2 => "sistema", _ => "escuro" };
            _store.Save();
            App.ApplyTheme(_store.Current.Theme);
            Raise(nameof(IsDarkTheme));
            Raise(nameof(ThemeToggleTip));
        }
    }

    /// <summary>
    /// Dark for index 0, and also for index 2 unless the system is light. Example: index 2 on a
    /// light system gives false, so the toggle tip offers the dark theme.
    /// </summary>
    public bool IsDarkTheme => _themeIndex != 1 && !(_themeIndex == 2 && App.IsSystemLight());
    public string ThemeToggleTip => IsDarkTheme ? "Tema claro" : "Tema escuro";

    /// <summary>
    /// Persisted only when the value really changes. Launch reads the field to decide whether to
    /// ask the view to minimise.
    /// </summary>
    public bool MinimizeOnLaunch { get => _minimizeOnLaunch; set { if (Set(ref _minimizeOnLaunch, value)) { _store.Current.MinimizeOnLaunch = value; _store.Save(); } } }

    /// <summary>Mostra os softwares da biblioteca que ainda não estão instalados, na área "Disponíveis".</summary>
    public bool ShowAvailable
    {
        get => _showAvailable;
        set
        {
            // Turning this off empties the Available collection at the next ApplyFilter, which
            // runs here right away.
            if (!Set(ref _showAvailable, value)) return;
            _store.Current.ShowAvailable = value;
            _store.Save();
            ApplyFilter();
        }
    }

    public bool StartWithSystem
    {
        get => _startWithSystem;
        set
        {
            // The OS change must succeed before anything is stored. On failure the field stays as
            // it was, and raising the property makes a bound two-way control read back the
            // unchanged value.
            if (_startWithSystem == value) return;
            if (!Autostart.Set(value))
            {
                Toast("Não foi possível alterar a inicialização automática.", true);
                Raise(nameof(StartWithSystem));
                return;
            }
            _startWithSystem = value;
            _store.Current.StartWithSystem = value;
            _store.Save();
            Raise(nameof(StartWithSystem));
            Toast(value ? "O GaldeLio vai abrir junto com o sistema." : "Inicialização automática desligada.");
        }
    }

    /// <summary>
    /// Read straight from settings, so the hidden indicators only update when RaiseSections fires,
    /// as it does at the end of every ApplyFilter.
    /// </summary>
    public bool HasHidden => _store.Current.Hidden.Count > 0;
    public string HiddenText => HasHidden ? $"Restaurar itens ocultos ({_store.Current.Hidden.Count})" : "Nenhum item oculto";

    public string? LauncherUpdateVersion { get => _launcherUpdateVersion; private set { if (Set(ref _launcherUpdateVersion, value)) { Raise(nameof(HasLauncherUpdate)); Raise(nameof(LauncherUpdateText)); } } }
    public bool HasLauncherUpdate => _launcherUpdateVersion != null;
    public string LauncherUpdateText => "Nova versão do GaldeLio disponível: " + _launcherUpdateVersion;

    /// <summary>
    /// These counts scan _all on every read, so hidden items and items filtered out by search are
    /// still counted.
    /// </summary>
    public int InstalledCount => _all.Count(a => a.IsInstalled);
    public int RunningCount => _all.Count(a => a.IsRunning);
    public int UpdatesCount => _all.Count(a => a.HasUpdate);
    public bool HasRunning => RunningCount > 0;
    public bool HasUpdates => UpdatesCount > 0;

    /// <summary>
    /// For example, 0 gives the empty text, 1 the singular text, and 4 the text with "4 softwares
    /// instalados".
    /// </summary>
    public string InstalledSummary => InstalledCount switch
    {
        0 => "Nenhum software EvvoTro instalado",
        1 => "1 software instalado",
        _ => $"{InstalledCount} softwares instalados",
    };

    public string RunningSummary => RunningCount == 1 ? "1 em execução" : $"{RunningCount} em execução";
    public string UpdatesSummary => UpdatesCount == 1 ? "1 atualização" : $"{UpdatesCount} atualizações";

    public bool ShowFavorites => Favorites.Count > 0;
    public bool ShowInstalled => Installed.Count > 0;
    public bool ShowAvailableSection => Available.Count > 0;
    public string InstalledTitle => HasSearch || _selectedFilter?.Key != "todos"
        ? "Resultados"
        : ShowFavorites ? "Todos os instalados" : "Instalados";
    public int InstalledVisibleCount => Installed.Count;
    public int AvailableVisibleCount => Available.Count;
    public int FavoritesVisibleCount => Favorites.Count;
    /// <summary>
    /// IsEmpty covers having nothing installed with no search. HasNoResults covers having something
    /// to search through while all three lists are empty. Example: 3 installed and a search for
    /// "xyz" that matches nothing gives HasNoResults true and IsEmpty false.
    /// </summary>
    public bool IsEmpty => !IsBusy && InstalledCount == 0 && !HasSearch;
    public bool HasNoResults => !IsBusy && (InstalledCount > 0 || HasSearch) && Favorites.Count == 0 && Installed.Count == 0 && Available.Count == 0;

    public string ToastText { get => _toastText; private set => Set(ref _toastText, value); }
    public bool IsToastVisible { get => _isToastVisible; private set => Set(ref _isToastVisible, value); }
    public bool ToastIsError { get => _toastIsError; private set => Set(ref _toastIsError, value); }

    /// <summary>
    /// Only wires up commands and creates timers. The timers are not started here; Initialize
    /// starts them.
    /// </summary>
    public MainWindowViewModel()
    {
        RefreshCommand = new RelayCommand(async () =>
        {
            // Releitura da biblioteca EvvoTro com cache de 2 minutos — evita bater no portal a cada F5.
            if ((DateTime.Now - _lastPortalRead).TotalMinutes >= 2) _ = RefreshPortalAsync();
            // The portal read is not awaited, so this scan uses the current catalog. If the remote
            // catalog turns out to differ, RefreshPortalAsync waits for this scan to end and then
            // scans again.
            await RefreshAsync(userRequested: true);
        });
        ToggleViewCommand = new RelayCommand(() => IsGridView = !IsGridView);
        // Dark always maps to 1 and anything else to 0, so this toggle never chooses the
        // system-following option. From that option it switches to the opposite of the theme
        // currently shown.
        ToggleThemeCommand = new RelayCommand(() => ThemeIndex = IsDarkTheme ? 1 : 0);
        OpenSettingsCommand = new RelayCommand(() => IsSettingsOpen = true);
        CloseSettingsCommand = new RelayCommand(() => IsSettingsOpen = false);
        OpenPortalCommand = new RelayCommand(() => ShowResult(AppLauncher.OpenWithSystem(_catalog.Current.Portal)));
        OpenLogsCommand = new RelayCommand(() => ShowResult(AppLauncher.OpenWithSystem(AppPaths.LogDir)));
        RestoreHiddenCommand = new RelayCommand(RestoreHidden);
        UpdateLauncherCommand = new RelayCommand(UpdateLauncher);
        UpdateAllCommand = new RelayCommand(UpdateAll);
        // Falls back to the job added most recently. When Jobs is empty, nothing opens.
        ShowCurrentJobCommand = new RelayCommand(() => { var j = CurrentJob ?? Jobs.LastOrDefault(); if (j != null) ShowJob(j); });
        CloseJobDialogCommand = new RelayCommand(() => ShownJob = null);
        // The action is copied and cleared before it is invoked, so an action that calls Confirm
        // again keeps its new pending action instead of having it wiped afterwards.
        ConfirmOkCommand = new RelayCommand(() => { var a = _confirmAction; IsConfirmOpen = false; _confirmAction = null; a?.Invoke(); });
        ConfirmCancelCommand = new RelayCommand(() => { IsConfirmOpen = false; _confirmAction = null; });
        CopyInstallCommand = new RelayCommand(() => _ = CopyAsync(UpdateService.InstallCommand, "Comando de instalação copiado."));
        CheckUpdatesCommand = new RelayCommand(() => _ = CheckUpdatesAsync(userRequested: true));
        ClearSearchCommand = new RelayCommand(() => SearchText = "");
        AddCustomCommand = new RelayCommand(() => AddCustomRequested?.Invoke());

        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(3) };
        // The portal re-read finishes before the version check starts. Both paths catch their own
        // errors only partly, because this handler has no try block.
        _updateTimer.Tick += async (_, _) => { await RefreshPortalAsync(); await CheckUpdatesAsync(userRequested: false); };

        _runningTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The returned task is dropped; UpdateRunningAsync catches and logs its own failures.
        _runningTimer.Tick += (_, _) => UpdateRunningAsync();

        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
        // One-shot use: the timer stops itself on its first tick. Toast restarts it for each new
        // message.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); IsToastVisible = false; };
    }

    public void Initialize()
    {
        // Load must come before any setter or command touches _store.Current, because the fields
        // below are seeded from the loaded values.
        var s = _store.Load();
        _catalog.LoadLocal(); // mostra o catálogo embutido enquanto a lista remota baixa

        // Backing fields are written directly so the setters' save and apply side effects do not
        // fire. Raise(string.Empty) below then refreshes every binding at once, using the usual
        // convention that an empty property name means all properties changed.
        _themeIndex = s.Theme switch { "claro" => 1, "sistema" => 2, _ => 0 };
        _isGridView = s.ViewMode != "lista";
        _sortIndex = s.Sort switch { "uso" => 1, "recentes" => 2, _ => 0 };
        _minimizeOnLaunch = s.MinimizeOnLaunch;
        _showInstallerWindow = s.ShowInstallerWindow;
        _showAvailable = s.ShowAvailable;
        // Autostart state is read from the OS itself rather than from the saved settings.
        _startWithSystem = Autostart.IsEnabled();

        App.ApplyTheme(s.Theme);
        Raise(string.Empty);

        // Neither task is awaited. The first scan and the remote catalog and version checks run
        // while the window is already shown.
        _ = RefreshAsync(false);
        _ = BackgroundAsync();
        _runningTimer.Start();
        _updateTimer.Start();

        // Faxina de sistema atrás da janela: registros de processo já encerrados, e no
        // Windows os arquivos de uma atualização do próprio launcher que foi concluída.
        ScriptRunner.Cleanup();
        // On Windows, a recorded failed self-update is reported through a toast that is delayed by
        // 2 seconds.
        if (OperatingSystem.IsWindows())
        {
            SelfUpdater.CleanupOldFiles();
            var falha = SelfUpdater.ReadFailedUpdate();
            if (falha != null) DispatcherTimer.RunOnce(() => Toast("A última atualização do GaldeLio não foi concluída (" + falha + "). Tente de novo pelo aviso de atualização.", true), TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// Exposes the live settings object. Callers that change it must call SaveSettings to persist
    /// the change.
    /// </summary>
    public Settings Settings => _store.Current;

    public void SaveSettings() => _store.Save();

    /// <summary>
    /// Runs the portal read first and the launcher and item version checks second. Because of
    /// ConfigureAwait(false) the continuations may run off the UI thread, which is why both callees
    /// marshal their UI work to Dispatcher.UIThread. Any exception is only logged.
    /// </summary>
    private async Task BackgroundAsync()
    {
        try
        {
            await RefreshPortalAsync().ConfigureAwait(false);
            await CheckUpdatesAsync(false).ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Warn("Tarefas em segundo plano", ex); }
    }

    private async Task RefreshPortalAsync()
    {
        // The timestamp is set before the request, so even a failed read counts toward the
        // 2-minute window that RefreshCommand checks.
        _lastPortalRead = DateTime.Now;
        var changed = await _catalog.RefreshRemoteAsync(_updates.Http).ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // A scan already running uses the old catalogue, so the new one waits for it to end.
            while (changed && Interlocked.CompareExchange(ref _refreshing, 0, 0) == 1) await Task.Delay(200);
            // A scan runs only when the catalog service reports a change. NotifyNewSoftware runs
            // either way, so on the first run it records the ids of the bundled catalog.
            if (changed) await RefreshAsync(false);
            NotifyNewSoftware();
        });
    }

    /// <summary>
    /// Avisa quando a biblioteca ganha software novo. A 1ª leitura só registra o que já existe,
    /// para não notificar como "novo" a biblioteca inteira no primeiro uso.
    /// </summary>
    private void NotifyNewSoftware()
    {
        // The known-id list lives in settings and is extended in place, with case-insensitive
        // matching. Example: with the list empty and 5 catalog entries, all 5 ids are stored and
        // no toast appears. When a sixth entry arrives later, the toast names only that one.
        var conhecidos = _store.Current.KnownSoftware;
        var novos = _catalog.Current.Softwares.Where(e => !conhecidos.Contains(e.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        if (novos.Count == 0) return;
        var primeiraLeitura = conhecidos.Count == 0;
        conhecidos.AddRange(novos.Select(e => e.Id));
        _store.Save();
        if (primeiraLeitura) return;
        var nomes = novos.Select(e => e.Name).ToList();
        Toast(nomes.Count == 1
            ? "Novo na biblioteca EvvoTro: " + nomes[0] + ". Já disponível para instalar."
            : "Novos na biblioteca EvvoTro: " + string.Join(", ", nomes) + ".");
    }

    /// <summary>Chamado quando a janela volta ao primeiro plano.</summary>
    public void OnActivated()
    {
        // A running-state poll happens on every activation, but a full scan only when the last one
        // is more than 20 seconds old. Relative time texts are refreshed for every item.
        UpdateRunningAsync();
        if ((DateTime.Now - _lastScan).TotalSeconds > 20) _ = RefreshAsync(false);
        foreach (var a in _all) a.RefreshRelativeTimes();
    }

    /// <summary>Janela de volta da bandeja ou de outra execução: o mesmo que voltar ao primeiro plano.</summary>
    public void OnRestored() => OnActivated();

    private DateTime _lastPointerActivity = DateTime.MinValue;

    /// <summary>Movimento do ponteiro: vale como voltar ao primeiro plano, no máximo a cada 20 segundos.</summary>
    public void PointerActivity()
    {
        // Throttles pointer activity to one OnActivated call per 20 seconds; calls inside the
        // window are dropped.
        if ((DateTime.Now - _lastPointerActivity).TotalSeconds < 20) return;
        _lastPointerActivity = DateTime.Now;
        OnActivated();
    }

    public void UpdateLayout(double width)
    {
        _windowWidth = width;
        // Two independent thresholds. Width 700 is compact but not narrow, width 500 is both, and
        // width 900 is neither.
        IsCompact = width < 860;
        IsNarrow = width < 580;
    }

    private double _windowWidth = 1200;

    public async Task RefreshAsync(bool userRequested)
    {
        // Exchange returns the old value. A call that arrives during a scan returns at once and
        // does nothing at all, so it shows no toast either.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        IsBusy = true;
        try
        {
            // The catalog is snapshotted and the custom apps are copied with ToList on the calling
            // thread. Detection on the worker therefore iterates its own list while the UI may
            // edit the settings list.
            var catalog = _catalog.Current;
            var custom = _store.Current.CustomApps.ToList();
            // ConfigureAwait(true) resumes on the UI context, so Rebuild can modify the observable
            // collections.
            var detected = await Task.Run(() => _detection.Detect(catalog, custom)).ConfigureAwait(true);
            _lastScan = DateTime.Now;
            Rebuild(catalog, detected);
            await UpdateRunningAsync().ConfigureAwait(true);
            if (userRequested) Toast(InstalledCount == 0 ? "Nenhum software EvvoTro encontrado." : "Lista atualizada — " + InstalledSummary.ToLower() + ".");
            // Version checks for the items start after each successful scan and are not awaited.
            _ = CheckItemUpdatesAsync();
        }
        catch (Exception ex)
        {
            Log.Error("Falha ao atualizar a lista", ex);
            Toast("Não foi possível verificar os softwares instalados.", true);
        }
        finally
        {
            IsBusy = false;
            Interlocked.Exchange(ref _refreshing, 0);
            // Runs after the flag is cleared, so the section flags reflect IsBusy being false.
            RaiseSections();
        }
    }

    private void Rebuild(Catalog catalog, IReadOnlyList<DetectedApp> detected)
    {
        var st = _store.Current;
        var byKey = new Dictionary<string, AppItemViewModel>(StringComparer.OrdinalIgnoreCase);
        // Existing items are keyed by id and path. An item with no detected App gets a key such as
        // "x|", which matches the key built for available entries below. TryAdd keeps the first
        // item when keys repeat.
        foreach (var existing in _all) byKey.TryAdd(existing.Id + "|" + existing.App?.Path, existing);

        var list = new List<AppItemViewModel>();

        foreach (var app in detected)
        {
            var key = app.Id + "|" + app.Path;
            var entry = catalog.Softwares.FirstOrDefault(e => string.Equals(e.Id, app.Id, StringComparison.OrdinalIgnoreCase));
            // An existing item is reused only when the version matches and its catalog entry
            // compares equal with ==. Otherwise a new view model is built and its icon load starts
            // without being awaited.
            if (byKey.TryGetValue(key, out var existing) && existing.App?.Version == app.Version && existing.Entry == entry)
            {
                list.Add(existing);
                continue;
            }
            var item = new AppItemViewModel(this, app, entry);
            item.LoadIconAsync(_updates.Http, catalog.Portal);
            list.Add(item);
        }

        // Softwares da biblioteca EvvoTro que ainda não foram instalados: aparecem na área "Disponíveis".
        foreach (var entry in catalog.Softwares)
        {
            // A catalog entry already present by id, at any path, is skipped. An installed catalog
            // program therefore appears only once, as installed.
            if (entry.OnlyWhenInstalled) continue; // ferramentas internas não aparecem pra instalar
            if (list.Any(i => string.Equals(i.Id, entry.Id, StringComparison.OrdinalIgnoreCase))) continue;
            var key = entry.Id + "|";
            if (byKey.TryGetValue(key, out var existing) && existing.Entry == entry)
            {
                list.Add(existing);
                continue;
            }
            var availableItem = new AppItemViewModel(this, null, entry);
            availableItem.LoadIconAsync(_updates.Http, catalog.Portal);
            list.Add(availableItem);
        }

        // Reaproveita os item view models existentes para manter estado (versões em checagem, jobs)
        var oldByKey = new Dictionary<string, AppItemViewModel>(StringComparer.OrdinalIgnoreCase);
        // Matches old and new items by id alone. When Rebuild created a new instance, the new one
        // inherits the old LatestVersion and Job unless it already has its own.
        foreach (var o in _all) oldByKey.TryAdd(o.Id, o);
        foreach (var item in list)
        {
            if (oldByKey.TryGetValue(item.Id, out var old) && !ReferenceEquals(old, item))
            {
                // mantém estado de checagem/job de versões concluídas
                item.LatestVersion ??= old.LatestVersion;
                item.Job ??= old.Job;
            }
            // Favorites and usage are reapplied to every item, reused ones included, and the
            // search text is rebuilt from the current values.
            item.IsFavorite = st.Favorites.Contains(item.Id);
            if (st.Usage.TryGetValue(item.Id, out var use))
            {
                item.UsageCount = use.Count;
                item.LastUsed = use.LastUsed;
            }
            item.BuildSearchText();
        }

        // The list is swapped first, because BuildFilters and ApplyFilter both read _all.
        _all = list;
        BuildFilters();
        ApplyFilter();
    }

    private void BuildFilters()
    {
        // The current selection is remembered by key and restored after the chips are recreated.
        var selectedKey = _selectedFilter?.Key ?? "todos";
        var visible = _all.Where(a => !IsHidden(a)).ToList();
        // Chip counts include only installed, non-hidden items. Category chips come from every
        // visible item, so a category that holds only available items still gets a chip, with a
        // count of 0.
        var installed = visible.Where(a => a.IsInstalled).ToList();

        var filters = new List<FilterOption>
        {
            new("todos", "Todos") { Count = installed.Count },
            new("favoritos", "Favoritos") { Count = installed.Count(a => a.IsFavorite) },
            new("recentes", "Recentes") { Count = installed.Count(a => a.LastUsed != null) },
        };
        // The running and updates chips exist only while at least one installed, visible item
        // matches them.
        if (installed.Any(a => a.IsRunning)) filters.Add(new("execucao", "Em execução") { Count = installed.Count(a => a.IsRunning) });
        if (installed.Any(a => a.HasUpdate)) filters.Add(new("atualizacoes", "Atualizações") { Count = installed.Count(a => a.HasUpdate) });
        foreach (var cat in visible.Select(a => a.Category).Distinct().OrderBy(c => c, StringComparer.CurrentCulture))
            filters.Add(new("cat:" + cat, cat) { Count = installed.Count(a => a.Category == cat) });

        Filters.Clear();
        foreach (var f in filters) Filters.Add(f);
        _selectedFilter = Filters.FirstOrDefault(f => f.Key == selectedKey) ?? Filters[0];
        Raise(nameof(SelectedFilter));
    }

    private bool IsHidden(AppItemViewModel a) => _store.Current.Hidden.Contains(a.Id);

    private void ApplyFilter()
    {
        // The query passes through TextUtil.Normalize and is matched as a substring against each
        // item's SearchText, which BuildSearchText prepares during Rebuild.
        var q = TextUtil.Normalize(_searchText);
        var key = _selectedFilter?.Key ?? "todos";

        IEnumerable<AppItemViewModel> baseQuery = _all.Where(a => !IsHidden(a));
        if (q.Length > 0) baseQuery = baseQuery.Where(a => a.SearchText.Contains(q));

        var instalados = baseQuery.Where(a => a.IsInstalled);
        var disponiveis = baseQuery.Where(a => !a.IsInstalled);

        // The favorites, recent, running and updates keys show installed items only. A category
        // key filters both lists by exact category name, which is the text after the "cat:"
        // prefix.
        switch (key)
        {
            case "favoritos": instalados = instalados.Where(a => a.IsFavorite); disponiveis = Enumerable.Empty<AppItemViewModel>(); break;
            case "recentes": instalados = instalados.Where(a => a.LastUsed != null).OrderByDescending(a => a.LastUsed); disponiveis = Enumerable.Empty<AppItemViewModel>(); break;
            case "execucao": instalados = instalados.Where(a => a.IsRunning); disponiveis = Enumerable.Empty<AppItemViewModel>(); break;
            case "atualizacoes": instalados = instalados.Where(a => a.HasUpdate); disponiveis = Enumerable.Empty<AppItemViewModel>(); break;
            default:
                if (key.StartsWith("cat:", StringComparison.Ordinal))
                {
                    var cat = key[4..];
                    instalados = instalados.Where(a => a.Category == cat);
                    disponiveis = disponiveis.Where(a => a.Category == cat);
                }
                break;
        }

        // Every sort order ends with a culture-aware name comparison, so ties break
        // alphabetically.
        IEnumerable<AppItemViewModel> Order(IEnumerable<AppItemViewModel> src) => _sortIndex switch
        {
            1 => src.OrderByDescending(a => a.UsageCount).ThenBy(a => a.Name, StringComparer.CurrentCulture),
            2 => src.OrderByDescending(a => a.LastUsed ?? DateTime.MinValue).ThenBy(a => a.Name, StringComparer.CurrentCulture),
            _ => src.OrderBy(a => a.Name, StringComparer.CurrentCulture),
        };

        var favList = key == "todos" && q.Length == 0
            ? Order(instalados.Where(a => a.IsFavorite)).ToList()
            : new List<AppItemViewModel>();
        // "recentes" keeps the most-recent-first order set in the switch, whatever the sort index
        // is.
        var insList = key == "recentes"
            ? instalados.ToList()
            : Order(instalados).ToList();
        // Favorites are removed from the installed list only when the favorites section is
        // actually shown, so no card appears twice.
        if (favList.Count > 0) insList = insList.Where(a => !a.IsFavorite).ToList();

        var disList = _showAvailable ? Order(disponiveis).ToList() : new List<AppItemViewModel>();

        Sync(Favorites, favList);
        Sync(Installed, insList);
        Sync(Available, disList);
        RaiseSections();
    }

    /// <summary>
    /// Changes the target in place, raising separate remove, insert and move notifications instead
    /// of a reset. Example: target [A,B,C] and source [C,A]. B is removed, giving [A,C]; C moves
    /// from index 1 to 0, giving [C,A]; A is already at index 1.
    /// </summary>
    private static void Sync(ObservableCollection<AppItemViewModel> target, IList<AppItemViewModel> source)
    {
        for (var i = target.Count - 1; i >= 0; i--) if (!source.Contains(target[i])) target.RemoveAt(i);
        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            var existing = target.IndexOf(item);
            if (existing < 0) target.Insert(i, item);
            else if (existing != i) target.Move(existing, i);
        }
    }

    /// <summary>
    /// Raises every section and counter property that is computed from _all or from the three
    /// collections, because none of them raise themselves.
    /// </summary>
    private void RaiseSections()
    {
        Raise(nameof(ShowFavorites));
        Raise(nameof(ShowInstalled));
        Raise(nameof(ShowAvailableSection));
        Raise(nameof(InstalledTitle));
        Raise(nameof(InstalledVisibleCount));
        Raise(nameof(AvailableVisibleCount));
        Raise(nameof(FavoritesVisibleCount));
        Raise(nameof(IsEmpty));
        Raise(nameof(HasNoResults));
        Raise(nameof(InstalledCount));
        Raise(nameof(InstalledSummary));
        Raise(nameof(RunningCount));
        Raise(nameof(RunningSummary));
        Raise(nameof(HasRunning));
        Raise(nameof(UpdatesCount));
        Raise(nameof(UpdatesSummary));
        Raise(nameof(HasUpdates));
        Raise(nameof(HasHidden));
        Raise(nameof(HiddenText));
    }

    /// <summary>
    /// The process snapshot is taken on a worker thread and compared on the UI thread. Only items
    /// with a detected App are checked, and only items whose state actually changed are updated.
    /// </summary>
    private async Task UpdateRunningAsync()
    {
        try
        {
            var running = await Task.Run(ProcessMonitor.Snapshot).ConfigureAwait(true);
            var changed = false;
            foreach (var item in _all.Where(x => x.App != null))
            {
                var nowRunning = ProcessMonitor.IsRunning(item.App!, running);
                if (item.IsRunning == nowRunning) continue;
                item.IsRunning = nowRunning;
                item.RefreshRelativeTimes();
                changed = true;
            }
            if (changed)
            {
                // Número do card "Em execução": se a quantidade mudar (ou a seção aparecer/sumir) refiltra.
                if (Filters.Any(f => f.Key == "execucao") != _all.Any(x => x.IsRunning)) BuildFilters();
                else { var ex = Filters.FirstOrDefault(f => f.Key == "execucao"); if (ex != null) ex.Count = _all.Count(x => x.IsRunning); }
                // The lists are re-filtered only when the running view is selected, because other
                // views do not depend on running state.
                if (_selectedFilter?.Key == "execucao") ApplyFilter();
                else RaiseSections();
            }
        }
        catch (Exception ex) { Log.Warn("Falha ao verificar processos", ex); }
    }

    private async Task CheckUpdatesAsync(bool userRequested)
    {
        // A null result means the query failed. IsNewer then has nothing newer to report, and the
        // failure message appears only when the user asked for the check.
        var remote = await _updates.GetRemoteVersionAsync(UpdateService.DownloadsBase + "versao.txt").ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (VersionUtil.IsNewer(remote, LauncherVersion))
            {
                // A toast appears only when a different newer version is seen, so the 3-hour timer
                // does not repeat the same notice.
                var changed = LauncherUpdateVersion != remote;
                LauncherUpdateVersion = remote;
                if (changed) Toast("Nova versão do GaldeLio disponível: " + remote + ". Atualize pelo aviso no topo.");
            }
            else if (userRequested) Toast(remote == null ? "Não foi possível consultar o portal agora." : "O GaldeLio está atualizado.", remote == null);
        });
        // Item checks run after the launcher check, on the same call, every time.
        await CheckItemUpdatesAsync().ConfigureAwait(false);
    }

    private async Task CheckItemUpdatesAsync()
    {
        // Custom apps and items without a catalog entry are skipped. Items are checked one after
        // another, not in parallel.
        var targets = _all.Where(a => a.Entry != null && !a.IsCustom).ToList();
        var portal = _catalog.Current.Portal;
        foreach (var item in targets)
        {
            // Version sources are tried in order: the entry's candidate URLs, then its cleaned
            // PortalVersion, and finally a portal lookup by name. Later sources are queried only
            // when earlier ones give null.
            var remote = await _updates.GetFirstVersionAsync(item.Entry!.VersionCandidates).ConfigureAwait(false)
                         ?? VersionUtil.Clean(item.Entry.PortalVersion)
                         ?? await _updates.GetVersionFromPortalAsync(portal, item.Entry.Name).ConfigureAwait(false);
            // When no source gives a version, the item keeps whatever LatestVersion it had.
            if (remote == null) continue;
            await Dispatcher.UIThread.InvokeAsync(() => item.LatestVersion = remote);
        }
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            BuildFilters();
            ApplyFilter();
            var count = UpdatesCount;
            // Example: 1 update previously and 2 now shows the plural toast. 2 previously and 2
            // now stays silent.
            if (count > _notifiedUpdates)
                Toast(count == 1 ? "1 atualização disponível. Use \"Atualizar\" no card do software." : $"{count} atualizações disponíveis. Use \"Atualizar tudo\".");
            _notifiedUpdates = count;
        });
    }

    private void UpdateLauncher()
    {
        // Mas não reabre uma atualização que já está rodando na fila
        if (Jobs.Any(j => j.Request.IsSelf && j.IsActive)) { ShowJob(Jobs.Last(j => j.Request.IsSelf)); return; }
        // The launcher job is queued with no item, unlike the jobs created by Enqueue, so no card
        // tracks it. Settings are saved before queuing because the process may shut down during
        // the update.
        Confirm(OperatingSystem.IsWindows()
            ? "O GaldeLio " + LauncherUpdateVersion + " será baixado do portal. Depois de conferido, o instalador abre (o Windows pede permissão), o aplicativo fecha e volta aberto na versão nova."
            : "O GaldeLio " + LauncherUpdateVersion + " será baixado do portal. O aplicativo fecha durante a atualização e abre de novo na versão nova.",
            "Atualizar agora", () =>
            {
                _store.Save();
                var request = new InstallRequest("galdelio", "GaldeLio", UpdateService.SelfInstallScriptUrl, false, true, true);
                var job = new InstallJobViewModel(request, null);
                Jobs.Add(job);
                RaiseJobs();
                _ = ProcessQueueAsync();
            });
    }

    // ---------------------------------------------------------------- atualizar tudo
    public RelayCommand UpdateAllCommand { get; }
    public RelayCommand ShowCurrentJobCommand { get; }
    public RelayCommand CloseJobDialogCommand { get; }

    /// <summary>Atualiza de uma vez tudo que tem versão nova no Portal.</summary>
    private void UpdateAll()
    {
        // Skips items that cannot install directly or are already busy, and sorts the rest by
        // name, which is the order they are queued in.
        var targets = _all.Where(a => a.HasUpdate && a.CanInstallDirect && !a.IsBusy)
            .OrderBy(a => a.Name, StringComparer.CurrentCulture).ToList();
        if (targets.Count == 0) { Toast("Nenhuma atualização pendente."); return; }
        var running = targets.Where(a => a.IsRunning).Select(a => a.Name).ToList();
        var question = targets.Count == 1
            ? "Atualizar o " + targets[0].Name + "?"
            : $"Atualizar {targets.Count} softwares ({string.Join(", ", targets.Select(t => t.Name))})?";
        // Example: updating A and B while B is open adds the singular warning naming B to the
        // question.
        if (running.Count > 0) question += $" {string.Join(", ", running)} {(running.Count == 1 ? "está aberto e será fechado" : "estão abertos e serão fechados")} durante a atualização.";
        Confirm(question, "Atualizar tudo", () =>
        {
            // Every target is queued in order. ProcessQueueAsync then runs them one by one.
            foreach (var t in targets) Enqueue(t, isUpdate: true);
        });
    }

    private void Enqueue(AppItemViewModel item, bool isUpdate)
    {
        var url = item.Entry?.CurrentInstallUrl;
        // Without an install URL, no job is created and the download page opens instead.
        if (url == null) { OpenDownload(item); return; } // fallback: sem link de download, abre o portal
        var request = new InstallRequest(item.Id, item.Name, url, item.Entry!.Elevate, isUpdate);
        var job = new InstallJobViewModel(request, item);
        item.Job = job;
        Jobs.Add(job);
        // Keeps history at 30 jobs by removing the oldest finished job first. When none has
        // finished, the list is allowed to grow beyond 30.
        while (Jobs.Count > 30)
        {
            var done = Jobs.FirstOrDefault(j => j.IsDone);
            if (done == null) break;
            Jobs.Remove(done);
        }
        RaiseJobs();
        // When more than one job is active, the toast says the item joined the queue; otherwise it
        // says the install or update has started.
        Toast(Jobs.Count(j => j.IsActive) > 1 ? item.Name + " entrou na fila de instalação." : (isUpdate ? "Atualizando" : "Instalando") + " " + item.Name + "…");
        _ = ProcessQueueAsync();
    }

    private async Task ProcessQueueAsync()
    {
        // Later callers return at once. The running loop picks up their jobs, because it searches
        // for the next queued job each round.
        if (_queueRunning) return;
        _queueRunning = true;
        try
        {
            while (true)
            {
                // Each round takes the first job still in the Queued state, so jobs added while
                // the loop runs are processed in order.
                var job = Jobs.FirstOrDefault(j => j.State == JobState.Queued);
                if (job == null) break;
                CurrentJob = job;
                job.State = JobState.Running;
                job.Message = job.Request.IsSelf ? "Atualizando o GaldeLio…" : job.Verb + " " + job.Name + "…";
                RaiseJobs();

                if (job.Request.IsSelf && OperatingSystem.IsWindows())
                {
                    // Windows não troca o próprio exe em execução; atualiza por instalador.
                    await RunSelfUpdateWindowsAsync(job);
                    // On Windows the self-update path ends by shutting the app down when it
                    // succeeds. Either way it skips FinishJobAsync.
                    continue;
                }

                InstallResult r;
                // Any exception from the script runner becomes a failed InstallResult, so one
                // broken job does not end the whole queue.
                try { r = await ScriptRunner.RunAsync(_updates.Http, job.Request, _showInstallerWindow, job.AppendLine, job.Cts.Token); }
                catch (Exception ex) { Log.Error("Falha na instalação", ex); r = new InstallResult(false, null, "Falha inesperada: " + ex.Message, null); }

                job.LogPath = r.LogPath;
                await FinishJobAsync(job, r);
            }
        }
        finally
        {
            _queueRunning = false;
            CurrentJob = null;
            RaiseJobs();
        }
    }

    private async Task RunSelfUpdateWindowsAsync(InstallJobViewModel job)
    {
        ShowJob(job);
        // Uses the version already announced by CheckUpdatesAsync, fetching it again only when
        // none is known.
        var version = LauncherUpdateVersion ?? await _updates.GetRemoteVersionAsync(UpdateService.DownloadsBase + "versao.txt");
        if (version == null) { FailSelf(job, "Não foi possível consultar a versão publicada no portal."); return; }
        string setup;
        try
        {
            // The download runs on a worker and can be cancelled through the job's token.
            // Cancellation marks the job as cancelled without a toast.
            setup = await Task.Run(() => SelfUpdater.DownloadAsync(_updates.Http, UpdateService.DownloadsBase, version, job.AppendLine, job.Cts.Token));
        }
        catch (OperationCanceledException) { job.State = JobState.Canceled; job.Message = "Atualização cancelada."; return; }
        catch (Exception ex)
        {
            Log.Error("Download da atualização do GaldeLio", ex);
            // HTTP errors get a connection hint; any other error shows its own message.
            FailSelf(job, ex is System.Net.Http.HttpRequestException ? "Não foi possível baixar a atualização. Verifique a conexão com a internet." : ex.Message);
            return;
        }
        job.AppendLine("Abrindo o instalador (o Windows vai pedir permissão)…");
        job.Message = "Confirme a permissão do Windows para instalar a atualização.";
        var start = SelfUpdater.StartSetup(setup);
        if (!start.Ok) { FailSelf(job, start.Message); return; }
        // When the setup starts successfully, its message is stored as the job's log path.
        job.LogPath = start.Message;
        job.State = JobState.Succeeded;
        job.Message = $"Instalando o GaldeLio {version}. Ele fecha agora e abre de novo sozinho ao terminar.";
        job.AppendLine("Instalador aberto. O GaldeLio será fechado para a atualização.");
        _store.Save(); // preferências e registros de execução antes de fechar
        // Settings are saved, then after an 800 ms wait shutdown is requested. If the application
        // lifetime is not a classic desktop lifetime, the as-cast gives null and nothing shuts
        // down.
        await Task.Delay(800);
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>
    /// Marks the job as failed and writes the message to its status, its log and an error toast.
    /// </summary>
    private void FailSelf(InstallJobViewModel job, string message)
    {
        job.State = JobState.Failed;
        job.Message = message;
        job.AppendLine(message);
        Toast("Não foi possível atualizar o GaldeLio: " + message, true);
    }

    private async Task FinishJobAsync(InstallJobViewModel job, InstallResult r)
    {
        // The checks run in a fixed order: cancellation, the launcher's own job, a missing script,
        // and finally checking that the install worked.
        if (r.Canceled)
        {
            job.State = JobState.Canceled;
            job.Message = r.Message;
            Toast(job.Name + ": " + r.Message, true);
            return;
        }
        if (job.Request.IsSelf)
        {
            job.State = r.Ok ? JobState.Succeeded : JobState.Failed;
            job.Message = r.Ok ? "Atualização concluída. Abra o GaldeLio novamente." : r.Message;
            if (!r.Ok) { Toast("Não foi possível atualizar o GaldeLio: " + r.Message, true); ShowJob(job); }
            return;
        }
        if (r.ScriptMissing)
        {
            job.State = JobState.Failed;
            job.Message = r.Message;
            Toast(job.Name + ": " + r.Message + " Abrindo a página de download…", true);
            // Opens the entry's download page, or the portal when the entry or its download URL is
            // missing.
            var entry = _catalog.Current.Softwares.FirstOrDefault(e => e.Id == job.Request.Id);
            AppLauncher.OpenWithSystem(entry?.DownloadUrl ?? _catalog.Current.Portal);
            return;
        }

        // Reconfere a instalação: o script pode ter ficado interativo, ter instalado fora do
        // caminho padrão, ou o instalador continuar atualizando o sistema em segundo plano
        // quando o script termina. Acompanha por até ~30s antes de declarar falha.
        job.AppendLine("Conferindo a instalação…");
        while (Interlocked.CompareExchange(ref _refreshing, 0, 0) == 1) await Task.Delay(200);
        // Waits for any running scan, because RefreshAsync would otherwise return without scanning
        // and the check would read stale items.
        await RefreshAsync(false);
        var item = _all.FirstOrDefault(a => string.Equals(a.Id, job.Request.Id, StringComparison.OrdinalIgnoreCase));
        // The job is reattached to the rescanned item. Its latest version is fetched when still
        // unknown, so stillOutdated has something to compare with.
        if (item != null) { item.Job = job; if (item.Entry != null && item.LatestVersion == null) item.LatestVersion = await _updates.GetFirstVersionAsync(item.Entry.VersionCandidates); }
        // These local functions read the captured item variable, so they see each reassignment
        // made inside the retry loop.
        bool installed() => item?.IsInstalled == true;
        string? installedVersion() => item?.Version;
        bool stillOutdated() => installed() && VersionUtil.IsNewer(item!.LatestVersion, installedVersion());
        // Retries at most 4 times, 8 seconds apart, and only when the script itself reported
        // success. Example: if the program shows up on the second attempt, the loop stops there
        // and the job succeeds.
        for (var attempt = 1; r.Ok && (!installed() || stillOutdated()) && attempt <= 4; attempt++)
        {
            job.AppendLine("Aguardando a conclusão da instalação…");
            await Task.Delay(TimeSpan.FromSeconds(8));
            while (Interlocked.CompareExchange(ref _refreshing, 0, 0) == 1) await Task.Delay(200);
            await RefreshAsync(false);
            // Looked up again after each scan, because Rebuild may have replaced the item
            // instance.
            item = _all.FirstOrDefault(a => string.Equals(a.Id, job.Request.Id, StringComparison.OrdinalIgnoreCase));
            if (item != null) item.Job = job;
        }
        if (r.Ok && installed() && !stillOutdated())
        {
            job.State = JobState.Succeeded;
            var version = installedVersion();
            job.Message = version != null ? job.Name + " " + version + " pronto para usar." : job.Name + " pronto para usar.";
            Toast(job.Request.IsUpdate ? job.Name + " atualizado" + (version != null ? " para " + version : "") + "." : job.Name + " instalado.");
        }
        else
        {
            job.State = JobState.Failed;
            // The script's own error takes priority. Otherwise the message tells whether the
            // program is missing or still at the old version.
            job.Message = !r.Ok ? r.Message
                : !installed() ? "O instalador terminou, mas o software não foi encontrado neste computador."
                : "O instalador terminou, mas a versão instalada continua " + installedVersion() + ".";
            Toast(job.Name + ": " + job.Message, true);
        }
        job.AppendLine(job.Message);
        // Chips and lists are rebuilt so the updates counts and sections reflect the final state.
        BuildFilters();
        ApplyFilter();
    }

    // ---------------------------------------------------------------- ações
    public void Launch(AppItemViewModel item)
    {
        // Available items have no App and cannot be launched. IsLaunching blocks repeated clicks
        // until the timer below clears it.
        if (item.App == null || item.IsLaunching) return;
        // Sem abertura otimista: contador e "Recente" só contam quando o app realmente abre.
        item.IsLaunching = true;
        var app = item.App;
        // Launching runs on a worker. The continuation posts back to the UI thread, and a faulted
        // task becomes a failure result.
        _ = Task.Run(() => AppLauncher.Launch(app)).ContinueWith(t => Dispatcher.UIThread.Post(() =>
        {
            var r = t.IsCompletedSuccessfully ? t.Result : LaunchResult.Fail("Falha inesperada ao abrir.");
            if (r.Ok)
            {
                // Usage is recorded only after a successful launch. Reading Usage[item.Id] back
                // relies on RegisterLaunch having stored the entry.
                _store.RegisterLaunch(item.Id);
                var use = _store.Current.Usage[item.Id];
                item.UsageCount = use.Count;
                item.LastUsed = use.LastUsed;
                Toast("Abrindo " + item.Name + "…");
                if (_minimizeOnLaunch) MinimizeRequested?.Invoke();
                var recent = Filters.FirstOrDefault(f => f.Key == "recentes");
                if (recent != null) recent.Count = _all.Count(a => a.IsInstalled && a.LastUsed != null);
                // Lists are re-sorted only for the usage and recency sort orders, because the name
                // order is unaffected by a launch.
                if (_sortIndex != 0) ApplyFilter();
            }
            else
            {
                Toast(r.Message, true);
                // App provavelmente desinstalado: atualiza a lista.
                if (!System.IO.File.Exists(app.Path) && !System.IO.Directory.Exists(app.Path)) _ = RefreshAsync(false);
            }
            // IsLaunching is cleared after 1.4 seconds, and the running state is checked again
            // after 2.5 seconds.
            DispatcherTimer.RunOnce(() => item.IsLaunching = false, TimeSpan.FromSeconds(1.4));
            DispatcherTimer.RunOnce(() => UpdateRunningAsync(), TimeSpan.FromSeconds(2.5));
        }));
    }

    public void LaunchFirst()
    {
        // Follows the visible order, so the result depends on the current search and filter. When
        // nothing installed is visible, the first available item's download page opens instead.
        var item = Favorites.FirstOrDefault() ?? Installed.FirstOrDefault();
        if (item != null) Launch(item);
        else { var avail = Available.FirstOrDefault(); if (avail != null) OpenDownload(avail); }
    }

    public void OpenDownload(AppItemViewModel item)
    {
        // When the entry or its download URL is missing, the catalog portal opens instead.
        var url = item.Entry?.DownloadUrl ?? _catalog.Current.Portal;
        ShowResult(AppLauncher.OpenWithSystem(url), "Abrindo a página do " + item.Name + "…");
    }

    public void ToggleFavorite(AppItemViewModel item)
    {
        var favs = _store.Current.Favorites;
        // Toggles the id in the saved list. The item flag is then read back from that list rather
        // than just inverted.
        if (favs.Contains(item.Id)) favs.Remove(item.Id); else favs.Add(item.Id);
        _store.Save();
        item.IsFavorite = favs.Contains(item.Id);
        var fav = Filters.FirstOrDefault(f => f.Key == "favoritos");
        // Only the favorites chip count is updated in place; the other chips are left as they are.
        if (fav != null) fav.Count = _all.Count(a => a.IsInstalled && a.IsFavorite);
        ApplyFilter();
        Toast(item.IsFavorite ? item.Name + " está nos favoritos." : item.Name + " saiu dos favoritos.");
    }

    public void Reveal(AppItemViewModel item)
    {
        if (item.App != null) ShowResult(AppLauncher.RevealInFolder(item.App));
    }

    public void CopyPath(AppItemViewModel item)
    {
        if (item.App != null) _ = CopyAsync(item.App.Path, "Caminho copiado.");
    }

    public void Hide(AppItemViewModel item)
    {
        // An id is added only once. Chips are rebuilt because their counts exclude hidden items.
        if (!_store.Current.Hidden.Contains(item.Id)) _store.Current.Hidden.Add(item.Id);
        _store.Save();
        BuildFilters();
        ApplyFilter();
        Toast(item.Name + " foi ocultado. Restaure em Configurações.");
    }

    private void RestoreHidden()
    {
        _store.Current.Hidden.Clear();
        _store.Save();
        BuildFilters();
        ApplyFilter();
        Toast("Itens ocultos restaurados.");
    }

    public void RemoveCustom(AppItemViewModel item)
    {
        // Removes the app from custom apps and from favorites, then rescans so its card
        // disappears.
        _store.Current.CustomApps.RemoveAll(c => c.Id == item.Id);
        _store.Current.Favorites.Remove(item.Id);
        _store.Save();
        _ = RefreshAsync(false);
        Toast(item.Name + " foi removido da biblioteca.");
    }

    public void AddCustomApp(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Trailing separators are trimmed, so a path with and without a final slash counts as one
        // program. The duplicate check ignores case.
        path = path.TrimEnd('/', '\\');
        if (_store.Current.CustomApps.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)))
        {
            Toast("Este programa já está na biblioteca.");
            return;
        }
        // The id is "c-" followed by the first 10 hex characters of a new GUID.
        var item = new CustomApp
        {
            Id = "c-" + Guid.NewGuid().ToString("N")[..10],
            Name = TextUtil.PrettyName(path.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? System.IO.Path.GetFileNameWithoutExtension(path) : path),
            Path = path,
        };
        // For a .desktop file whose entry loads, the entry's Name replaces the name made from the
        // path, when that Name is not null.
        if (path.EndsWith(".desktop", StringComparison.OrdinalIgnoreCase) && DesktopEntry.Load(path) is { } entry)
            item.Name = entry.Name ?? item.Name;
        _store.Current.CustomApps.Add(item);
        _store.Save();
        _ = RefreshAsync(false);
        // Closes the settings panel; the rescan that shows the new card is not awaited.
        IsSettingsOpen = false;
        Toast(item.Name + " foi adicionado à biblioteca.");
    }

    /// <summary>
    /// A new toast replaces the one showing and restarts the timer: 5 seconds for errors, 3.2
    /// seconds otherwise.
    /// </summary>
    public void Toast(string text, bool error = false)
    {
        ToastText = text;
        ToastIsError = error;
        IsToastVisible = true;
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(error ? 5 : 3.2);
        _toastTimer.Start();
    }

    private void ShowResult(LaunchResult r, string? okMessage = null)
    {
        // Failures always show their message as an error. Successes show a toast only when an
        // okMessage is given.
        if (!r.Ok) Toast(r.Message, true);
        else if (okMessage != null) Toast(okMessage);
    }

    private async Task CopyAsync(string text, string message)
    {
        try
        {
            // When no handler is attached, the success toast still appears. A handler that throws
            // leads to the error toast instead.
            if (CopyToClipboardRequested != null) await CopyToClipboardRequested(text);
            Toast(message);
        }
        catch (Exception ex)
        {
            Log.Warn("Falha ao copiar", ex);
            Toast("Não foi possível copiar para a área de transferência.", true);
        }
    }

    // ---------------------------------------------------------------- downloads (fila)
    public ObservableCollection<InstallJobViewModel> Jobs { get; } = new();

    public InstallJobViewModel? CurrentJob
    {
        get => _currentJob;
        // Every change also refreshes the job summary and the toast margin through RaiseJobs.
        private set { if (Set(ref _currentJob, value)) RaiseJobs(); }
    }

    public InstallJobViewModel? ShownJob
    {
        get => _shownJob;
        set { if (Set(ref _shownJob, value)) Raise(nameof(IsJobDialogOpen)); }
    }

    public bool IsJobDialogOpen => _shownJob != null;
    public bool HasActiveJobs => Jobs.Any(j => j.IsActive);
    public string JobsSummary
    {
        get
        {
            var cur = _currentJob;
            var queued = Jobs.Count(j => j.State == JobState.Queued);
            // Example: one job running and 2 queued gives the current job's verb and name followed
            // by "mais 2 na fila". With no current job and 2 queued it gives "2 na fila".
            if (cur == null) return queued > 0 ? $"{queued} na fila" : "";
            var extra = queued > 0 ? $"  ·  mais {queued} na fila" : "";
            return (cur.Request.IsSelf ? "Atualizando o GaldeLio" : cur.Verb + " " + cur.Name) + extra;
        }
    }

    public bool ShowInstallerWindow
    {
        get => _showInstallerWindow;
        // Persisted here and read by ProcessQueueAsync when each script runs.
        set { if (Set(ref _showInstallerWindow, value)) { _store.Current.ShowInstallerWindow = value; _store.Save(); } }
    }

    private void RaiseJobs()
    {
        // ToastMargin depends on HasActiveJobs: its bottom margin grows from 24 to 100 while any
        // job is active.
        Raise(nameof(HasActiveJobs));
        Raise(nameof(JobsSummary));
        Raise(nameof(CurrentJob));
        Raise(nameof(ToastMargin));
    }
    public Thickness ToastMargin => HasActiveJobs ? new Thickness(16, 0, 16, 100) : new Thickness(16, 0, 16, 24);

    /// <summary>Abre o painel flutuante "Instalações EvvoTro" com os registros de verdade.</summary>
    public void ShowJob(InstallJobViewModel job)
    {
        // Opens the job dialog by setting ShownJob; CloseJobDialogCommand clears it again.
        ShownJob = job;
    }

    public void Install(AppItemViewModel item, bool update)
    {
        // An item with an active job shows that job rather than queuing a second one.
        if (item.Job is { IsActive: true })
        {
            ShowJob(item.Job);
            return;
        }
        if (!item.CanInstallDirect)
        {
            OpenDownload(item); // fallback: sem script ainda -> abre o portal
            return;
        }

        // An open program needs confirmation first. The confirmed action always queues an update.
        if (item.IsRunning)
        {
            Confirm("O " + item.Name + " está aberto e será fechado durante a atualização. Salve o que estiver fazendo antes de continuar.", "Atualizar agora", () => Enqueue(item, isUpdate: true));
            return;
        }

        // Installing something already installed counts as an update, because the flag is combined
        // with IsInstalled.
        Enqueue(item, update || item.IsInstalled);
    }

    /// <summary>Abre um pedido de confirmação dentro da janela (não usa MessageBox do sistema).</summary>
    private Action? _confirmAction;
    /// <summary>
    /// Only one confirmation can be pending. A new Confirm call replaces an unanswered action.
    /// </summary>
    private string _confirmText = "";
    private string _confirmOkText = "Continuar";
    private bool _isConfirmOpen;
    public bool IsConfirmOpen { get => _isConfirmOpen; private set => Set(ref _isConfirmOpen, value); }
    public string ConfirmText { get => _confirmText; private set => Set(ref _confirmText, value); }
    public string ConfirmOkText { get => _confirmOkText; private set => Set(ref _confirmOkText, value); }
    public RelayCommand ConfirmOkCommand { get; }
    public RelayCommand ConfirmCancelCommand { get; }
    private void Confirm(string text, string ok, Action action) { ConfirmText = text; ConfirmOkText = ok; _confirmAction = action; IsConfirmOpen = true; }

    public void Dispose()
    {
        // Stops all timers first, so no tick can use the update service after it has been
        // disposed.
        _runningTimer.Stop();
        _updateTimer.Stop();
        _toastTimer.Stop();
        _updates.Dispose();
    }
}
