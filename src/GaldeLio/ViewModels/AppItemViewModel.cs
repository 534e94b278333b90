/*
 * Backs one library card that pairs a locally detected install, a catalog entry, or both, and
 * derives every display string, brush and command from that pair. Commands only route back to the
 * owning MainWindowViewModel, which does the real work. An attached InstallJobViewModel is
 * observed so the busy state, labels and buttons follow its State. Icons load on background tasks
 * in this order: a rendered catalog SVG, then the app's own icon, then remote candidate URLs
 * backed by a one-day disk cache. Each decoded bitmap is posted to the UI thread. Setters raise
 * every derived property that reads their field, so bindings stay current.
 */
using System.ComponentModel;
using System.Net.Http;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GaldeLio.Core;
using GaldeLio.Core.Icons;
using GaldeLio.Core.Models;
using GaldeLio.Core.Platform;
using GaldeLio.Core.Services;

namespace GaldeLio.ViewModels;

/// <summary>
/// Um software do catálogo, já combinado (ou não) com a instalação detectada.
/// É a unidade de exibição da biblioteca — um card.
/// </summary>
public sealed class AppItemViewModel : ViewModelBase
{
    private Bitmap? _icon;
    private bool _isFavorite;
    private bool _isRunning;
    private bool _isLaunching;
    private string? _latestVersion;
    private int _usageCount;
    private DateTime? _lastUsed;
    /// <summary>
    /// Holds the job this card listens to; only the Job setter may change it, so the
    /// PropertyChanged handler is always moved along with it.
    /// </summary>
    private InstallJobViewModel? _job;

    public AppItemViewModel(MainWindowViewModel owner, DetectedApp? app, CatalogEntry? entry)
    {
        Owner = owner;
        App = app;
        Entry = entry;

        // Catalog colour wins when it parses; otherwise the colour is hashed from the id, falling
        // back to "x" when both sources are null, so every card gets some accent.
        Color accent = ParseColor(entry?.Color) ?? ColorFromId(app?.Id ?? entry?.Id ?? "x");
        AccentBrush = new SolidColorBrush(accent);
        // Same RGB at alpha 46/255 for a soft fill and 85/255 for the border.
        AccentSoftBrush = new SolidColorBrush(Color.FromArgb(46, accent.R, accent.G, accent.B));
        AccentBorderBrush = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B));

        if (!string.IsNullOrWhiteSpace(entry?.Glyph))
        {
            // A path that fails to parse is only logged, leaving Glyph null so the monogram shows
            // instead.
            try { Glyph = StreamGeometry.Parse(entry.Glyph); }
            catch (Exception ex) { Log.Warn("Glifo inválido no catálogo: " + entry.Id, ex); }
        }

        PrimaryCommand = new RelayCommand(() =>
        {
            // An active job takes precedence, so clicking during an install opens its progress
            // rather than starting a second install or a launch.
            if (Job is { IsActive: true }) { owner.ShowJob(Job); return; }
            if (IsInstalled) owner.Launch(this);
            else owner.Install(this, update: false);
        });
        // Update and reinstall both call Install with update: true; only their visibility
        // conditions differ.
        UpdateCommand = new RelayCommand(() => owner.Install(this, update: true));
        ReinstallCommand = new RelayCommand(() => owner.Install(this, update: true));
        ToggleFavoriteCommand = new RelayCommand(() => owner.ToggleFavorite(this));
        RevealCommand = new RelayCommand(() => owner.Reveal(this));
        DownloadCommand = new RelayCommand(() => owner.OpenDownload(this));
        HideCommand = new RelayCommand(() => owner.Hide(this));
        RemoveCustomCommand = new RelayCommand(() => owner.RemoveCustom(this));
        CopyPathCommand = new RelayCommand(() => owner.CopyPath(this));
    }

    public MainWindowViewModel Owner { get; }
    public DetectedApp? App { get; }
    public CatalogEntry? Entry { get; }

    /// <summary>Id lógico — o do atalho local quando instalado, o do catálogo quando ausente.</summary>
    public string Id => App?.Id ?? Entry?.Id ?? "";

    public string Name => App?.Name ?? Entry?.Name ?? "Software";
    public string Category => Entry?.Category
        ?? (App?.IsCustom == true ? "Adicionado por você" : "EvvoTro");
    public string Description => !string.IsNullOrWhiteSpace(Entry?.Description)
        ? Entry.Description!
        : App?.IsCustom == true
            ? "Atalho adicionado manualmente a esta biblioteca."
            : "Software EvvoTro instalado neste computador.";

    public string Monogram => !string.IsNullOrWhiteSpace(Entry?.Monogram)
        ? Entry!.Monogram!
        : TextUtil.Monogram(Name);

    public bool IsInstalled => App != null;
    public bool IsCustom => App?.IsCustom == true;
    public bool CanHide => !IsCustom;

    public bool HasDownload => !string.IsNullOrWhiteSpace(Entry?.DownloadUrl);
    /// <summary>Tem instalador próprio: o portal baixa e instala.</summary>
    public bool CanInstallDirect => !string.IsNullOrWhiteSpace(Entry?.CurrentInstallUrl);

    /// <summary>
    /// Depends on HasUpdate and IsBusy, which is why both the LatestVersion setter and RaiseJob
    /// raise it.
    /// </summary>
    public bool CanReinstall => IsInstalled && CanInstallDirect && !HasUpdate && !IsBusy;

    public string? Version => App?.Version;
    public string VersionText => Version is null ? "" : "v" + Version;

    public string Subtitle
    {
        get
        {
            // Uninstalled cards show the catalog's latest version, e.g. category "Tools" and
            // latest "2.1" give "Tools  ·  v2.1".
            if (!IsInstalled)
                return _latestVersion is null ? Category : Category + "  ·  v" + _latestVersion;
            return Version is null ? Category : Category + "  ·  v" + Version;
        }
    }

    /// <summary>
    /// Precedence is active job state, then launching, then open, then install.
    /// </summary>
    public string PrimaryLabel => Job is { IsActive: true } j ? j.ShortState
        : IsLaunching ? "Abrindo…"
        : IsInstalled ? "Abrir"
        : "Instalar";
    public string PrimaryTip => Job is { IsActive: true }
        ? "Ver o andamento da instalação"
        : !IsInstalled
            ? CanInstallDirect
                ? "Baixar e instalar o " + Name + " pelo portal"
                : "Abrir a página de download do " + Name
            : "Abrir o " + Name;

    public string FavoriteTip => IsFavorite ? "Remover dos favoritos" : "Adicionar aos favoritos";

    public IBrush AccentBrush { get; }
    public IBrush AccentSoftBrush { get; }
    public IBrush AccentBorderBrush { get; }

    public Bitmap? Icon
    {
        get => _icon;
        // HasIcon, ShowGlyph and ShowMonogram all read _icon, so they must be re-raised whenever
        // it changes.
        private set { if (Set(ref _icon, value)) Raise(nameof(HasIcon), nameof(ShowGlyph), nameof(ShowMonogram)); }
    }

    public bool HasIcon => _icon != null;
    public Geometry? Glyph { get; }
    /// <summary>
    /// At most one of icon, glyph or monogram is shown, because each condition excludes the others.
    /// </summary>
    public bool ShowGlyph => _icon == null && Glyph != null;
    public bool ShowMonogram => _icon == null && Glyph == null;

    public bool IsFavorite
    {
        get => _isFavorite;
        set { if (Set(ref _isFavorite, value)) Raise(nameof(FavoriteTip)); }
    }

    public bool IsRunning
    {
        get => _isRunning;
        set => Set(ref _isRunning, value);
    }

    public bool IsLaunching
    {
        get => _isLaunching;
        set { if (Set(ref _isLaunching, value)) Raise(nameof(PrimaryLabel)); }
    }

    public string? LatestVersion
    {
        get => _latestVersion;
        set
        {
            // Lists every property derived from _latestVersion, including ShowUpdateButton and
            // CanReinstall through HasUpdate.
            if (Set(ref _latestVersion, value))
                Raise(nameof(HasUpdate), nameof(UpdateText), nameof(UpdateTip), nameof(UpdateLabel), nameof(Subtitle),
                      nameof(CanReinstall), nameof(ShowUpdateButton));
        }
    }

    public string UpdateLabel => "Atualizar para " + _latestVersion;

    public bool ShowUpdateButton => HasUpdate && !IsBusy;

    public InstallJobViewModel? Job
    {
        get => _job;
        set
        {
            // Assigning the same job again is skipped so the handler is never subscribed twice.
            if (ReferenceEquals(_job, value)) return;
            // Unhooking the previous job stops its later state changes from updating this card.
            if (_job != null) _job.PropertyChanged -= OnJobChanged;
            _job = value;
            if (_job != null) _job.PropertyChanged += OnJobChanged;
            Raise(nameof(Job));
            RaiseJob();
        }
    }

    public bool IsBusy => _job is { IsActive: true };

    private void OnJobChanged(object? s, PropertyChangedEventArgs e)
    {
        // Only State matters, since IsBusy and every label refreshed by RaiseJob derive from it.
        if (e.PropertyName == nameof(InstallJobViewModel.State)) RaiseJob();
    }

    private void RaiseJob() =>
        Raise(nameof(IsBusy), nameof(PrimaryLabel), nameof(PrimaryTip), nameof(ShowUpdateButton),
              nameof(ShowOpenIcon), nameof(ShowInstallIcon), nameof(CanReinstall));

    /// <summary>Só aparece quando o app está instalado.</summary>
    public bool ShowOpenIcon => IsInstalled && !IsBusy;

    public bool ShowInstallIcon => !IsInstalled && !IsBusy;
    /// <summary>
    /// Always false for uninstalled cards, so they never show an update even when a latest version
    /// is known.
    /// </summary>
    public bool HasUpdate => IsInstalled && VersionUtil.IsNewer(_latestVersion, Version);
    public string UpdateText => HasUpdate ? "Atualização " + _latestVersion : "";
    public string UpdateTip => HasUpdate
        ? $"Atualização disponível: versão {_latestVersion} (instalada: {Version})"
        : "";

    public int UsageCount
    {
        get => _usageCount;
        set => Set(ref _usageCount, value);
    }

    public DateTime? LastUsed
    {
        get => _lastUsed;
        set { if (Set(ref _lastUsed, value)) Raise(nameof(LastUsedText), nameof(ShowLastUsed)); }
    }

    public bool ShowLastUsed => IsInstalled && _lastUsed != null && !IsRunning;
    public string LastUsedText => _lastUsed is { } t ? "Aberto " + Relative(t) : "";

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand ToggleFavoriteCommand { get; }
    public RelayCommand RevealCommand { get; }
    public RelayCommand DownloadCommand { get; }
    public RelayCommand HideCommand { get; }
    public RelayCommand RemoveCustomCommand { get; }
    public RelayCommand CopyPathCommand { get; }
    public RelayCommand UpdateCommand { get; }
    public RelayCommand ReinstallCommand { get; }

    public string SearchText { get; private set; } = "";

    /// <summary>
    /// Name, Category and Description come from the immutable App and Entry, so building this once
    /// is enough; a null keyword list contributes an empty string.
    /// </summary>
    public void BuildSearchText() =>
        SearchText = TextUtil.Normalize(string.Join(" ", Name, Category, Description,
            string.Join(" ", Entry?.Keywords ?? [])));

    /// <summary>Só o texto das datas muda com o tempo.</summary>
    public void RefreshRelativeTimes() => Raise(nameof(LastUsedText), nameof(ShowLastUsed));

    /// <summary>SVG do portal tem precedência; depois o ícone do próprio app; por último o ícone do portal.</summary>
    public void LoadIconAsync(HttpClient? http = null, string? portalBase = null)
    {
        // The SVG path ends with a return in every case, so the fallback runs only from inside the
        // task, after a null render or an exception.
        if (!string.IsNullOrWhiteSpace(Entry?.SvgIcon))
        {
            var svg = Entry.SvgIcon!;
            Task.Run(() =>
            {
                try
                {
                    var bytes = RenderSvgCached(svg);
                    if (bytes != null)
                    {
                        Bitmap bmp;
                        using (var ms = new MemoryStream(bytes)) bmp = new Bitmap(ms);
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => Icon = bmp);
                        return;
                    }
                }
                catch (Exception ex) { Log.Warn("Ícone SVG do portal indisponível: " + Name, ex); }
                // Reached when rendering returned null or threw; the fallback starts back on the
                // UI thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => LoadIconFallback(http, portalBase));
            });
            return;
        }
        LoadIconFallback(http, portalBase);
    }

    /// <summary>SVG do portal é o mesmo entre vários cards; renderizar uma vez basta.</summary>
    private static readonly Dictionary<string, byte[]> SvgCache = new();

    private static byte[]? RenderSvgCached(string svg)
    {
        // The key combines the stable hash with the length, e.g. a 512-character SVG gives
        // "<hash>:512".
        var key = TextUtil.StableHash(svg) + ":" + svg.Length;
        lock (SvgCache) if (SvgCache.TryGetValue(key, out var hit)) return hit;
        // Rendering happens outside the lock so other cards are not blocked; two concurrent misses
        // may both render, and the later store wins. A null result is cached too, so later hits
        // also return null.
        var png = SvgRasterizer.RenderPng(svg, 128);
        lock (SvgCache) SvgCache[key] = png;
        return png;
    }

    private void LoadIconFallback(HttpClient? http, string? portalBase)
    {
        // Without a local install, only the remote icon is tried; the portal base falls back to
        // the entry's download URL, then to a fixed default.
        if (App == null)
        {
            // Sem cópia local: só o ícone do portal.
            if (http != null && Entry != null)
                LoadRemoteIcon(http, Entry, portalBase ?? Entry.DownloadUrl ?? "https://portal.example/download/");
            return;
        }

        // Captured into locals so the task works on the values present when it was started.
        var app = App;
        var entry = Entry;
        Task.Run(() =>
        {
            try
            {
                // A null result from the local lookup falls through to the remote icon when an
                // HttpClient and entry exist.
                var png = IconLocator.GetPng(app);
                if (png == null)
                {
                    if (http != null && entry != null)
                        LoadRemoteIcon(http, entry,
                            portalBase ?? entry.DownloadUrl ?? "https://portal.example/download/");
                    return;
                }

                Bitmap bmp;
                using (var ms = new MemoryStream(png))
                    bmp = new Bitmap(ms);

                Avalonia.Threading.Dispatcher.UIThread.Post(() => Icon = bmp);
            }
            catch (Exception ex)
            {
                // Failures are only logged; Icon stays null, so the glyph or monogram stays
                // visible.
                Log.Warn("Ícone indisponível: " + app.Name, ex);
            }
        });
    }

    private void LoadRemoteIcon(HttpClient http, CatalogEntry entry, string portalBase)
    {
        var id = entry.Id;
        // Candidates are computed before the task, so the failure log lists exactly the URLs that
        // were tried.
        var candidates = IconSources.For(entry, portalBase);
        Task.Run(async () =>
        {
            try
            {
                // One cache file per normalized id, shared across runs.
                var cache = Path.Combine(AppPaths.IconCacheDir, TextUtil.Normalize(id) + ".img");
                byte[]? png = null;
                // A cache younger than one day skips the network, e.g. a file written 20 hours ago
                // is reused, while one written 30 hours ago triggers downloads first.
                if (File.Exists(cache) && (DateTime.Now - File.GetLastWriteTime(cache)).TotalDays < 1)
                    png = await File.ReadAllBytesAsync(cache).ConfigureAwait(false);

                if (png is null)
                {
                    foreach (var url in candidates)
                    {
                        try
                        {
                            using var resp = await http.GetAsync(url).ConfigureAwait(false);
                            if (!resp.IsSuccessStatusCode) continue;
                            var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            // Responses that are not raster images are skipped; the first valid
                            // one is written to the cache and ends the loop.
                            if (!IconSources.IsRasterImage(bytes)) continue;
                            png = bytes;
                            await File.WriteAllBytesAsync(cache, bytes).ConfigureAwait(false);
                            Log.Info("Ícone do portal: " + entry.Name + " ← " + url);
                            break;
                        }
                        catch (Exception ex) { Log.Warn("Ícone indisponível em " + url, ex); }
                    }
                }

                // When every download fails, a stale cache file is still better than nothing.
                if (png is null && File.Exists(cache))
                    png = await File.ReadAllBytesAsync(cache).ConfigureAwait(false);

                if (png is null)
                {
                    Log.Warn($"Nenhum ícone encontrado no portal para {entry.Name} (tentados: {string.Join(", ", candidates)})", null);
                    return;
                }

                using var ms = new MemoryStream(png);
                var bmp = new Bitmap(ms);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Icon = bmp);
            }
            catch (Exception ex)
            {
                Log.Warn("Ícone do portal indisponível: " + id, ex);
            }
        });
    }

    private static string Relative(DateTime when)
    {
        // Example: 45 seconds gives "agora", 90 minutes "há 1 h", 36 hours "ontem", 10 days "há 10
        // dias", and 30 days or more a dd/MM/yyyy date.
        var span = DateTime.Now - when;
        if (span.TotalMinutes < 1) return "agora";
        if (span.TotalMinutes < 60) return $"há {(int)span.TotalMinutes} min";
        if (span.TotalHours < 24) return $"há {(int)span.TotalHours} h";
        if (span.TotalDays < 2) return "ontem";
        if (span.TotalDays < 30) return $"há {(int)span.TotalDays} dias";
        return "em " + when.ToString("dd/MM/yyyy");
    }

    private static Color? ParseColor(string? hex) =>
        string.IsNullOrWhiteSpace(hex) ? null : Color.TryParse(hex, out var c) ? c : null;

    private static Color ColorFromId(string id)
    {
        // Paleta viva, sem marrom/verde-musgo; ordem estável entre execuções
        // (string.GetHashCode é aleatório por processo no .NET, por isso hash manual).
        string[] palette = ["#22D3EE", "#3B82F6", "#8B5CF6", "#10B981", "#F97316", "#EC4899", "#F59E0B", "#6366F1"];
        // Wrapping multiply-add starting from 17; for "x" (code 120) it is 17*31+120 = 647, and
        // 647 % 8 = 7 picks the last palette entry.
        int h = id.Aggregate(17, (a, c) => unchecked(a * 31 + c));
        // The uint cast keeps the index non-negative when the wrapped hash is negative.
        return Color.Parse(palette[(int)((uint)h % palette.Length)]);
    }

    public override string ToString() => Name;
}
