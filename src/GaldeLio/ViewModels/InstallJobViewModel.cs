/*
 * Tracks one install request as it moves from Queued to Running to a terminal state, and exposes
 * flags and labels derived from that state. State changes raise every dependent property and
 * refresh whether cancelling is allowed. Log lines may arrive from any thread and are appended on
 * the UI thread; once the log grows large, its older half is dropped. Cancel signals the token but
 * marks the job Canceled only while it is still queued.
 */
using System.Text;
using GaldeLio.Core.Platform;

namespace GaldeLio.ViewModels;

/// <summary>Uma instalação na fila, com o log ao vivo.</summary>
public sealed class InstallJobViewModel : ViewModelBase
{
    private readonly StringBuilder _log = new();
    private int _lineCount;
    private string _message = "Na fila";
    private JobState _state;
    private string? _lastLine;

    public InstallJobViewModel(InstallRequest request, AppItemViewModel? item)
    {
        Request = request;
        Item = item;
        Cts = new CancellationTokenSource();
        // Cancelling is allowed only while the job is active; the State setter calls
        // RaiseCanExecuteChanged so buttons follow.
        CancelCommand = new RelayCommand(Cancel, () => IsActive);
        OpenLogCommand = new RelayCommand(() =>
        {
            if (LogPath != null && File.Exists(LogPath))
                AppLauncher.OpenWithSystem(LogPath);
        });
    }

    public InstallRequest Request { get; }
    public AppItemViewModel? Item { get; }
    public CancellationTokenSource Cts { get; }
    public string? LogPath { get; set; }

    public string Name => Request.Name;

    public string Title => Request.IsSelf
        ? "Atualização do GaldeLio"
        : (Request.IsUpdate ? "Atualizar " : "Instalar ") + Request.Name;

    /// <summary>Gerúndio do mesmo verbo do título.</summary>
    public string Verb => Request.IsUpdate ? "Atualizando" : "Instalando";

    public JobState State
    {
        get => _state;
        set
        {
            if (!Set(ref _state, value)) return;
            Raise(nameof(IsActive), nameof(IsRunning), nameof(IsQueued), nameof(IsDone),
                  nameof(IsFailed), nameof(IsSucceeded), nameof(ShortState), nameof(StateText));
            CancelCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsQueued => _state == JobState.Queued;
    public bool IsRunning => _state == JobState.Running;
    public bool IsActive => _state is JobState.Queued or JobState.Running;
    public bool IsDone => !IsActive;
    public bool IsSucceeded => _state == JobState.Succeeded;
    /// <summary>
    /// Canceled counts as failed, so ShortState shows "Falhou" for it, while StateText
    /// distinguishes "Cancelado".
    /// </summary>
    public bool IsFailed => _state is JobState.Failed or JobState.Canceled;

    public string ShortState => _state switch
    {
        JobState.Queued => "Na fila…",
        JobState.Running => Verb + "…",
        JobState.Succeeded => Request.IsUpdate ? "Atualizado" : "Instalado",
        _ => "Falhou",
    };

    public string StateText => _state switch
    {
        JobState.Queued => "Aguardando na fila",
        JobState.Running => Verb + "…",
        JobState.Succeeded => "Concluído",
        JobState.Canceled => "Cancelado",
        _ => "Não concluído",
    };

    public string Message
    {
        get => _message;
        set => Set(ref _message, value);
    }

    public string? LastLine
    {
        get => _lastLine;
        private set => Set(ref _lastLine, value);
    }

    public DateTime Created { get; } = DateTime.Now;

    public string LogText => _log.ToString();

    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenLogCommand { get; }

    public void AppendLine(string line)
    {
        // Every mutation is posted to the UI thread, so the builder and counter are touched from
        // one thread even when lines come from a background process.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // O log pode crescer bastante; guarda só a metade mais recente.
            if (_lineCount > 3000)
            {
                var text = _log.ToString();
                // Cuts at the first newline after the midpoint; after 3001 lines about half are
                // dropped and the count becomes 1500 before this line is added.
                var at = text.IndexOf('\n', text.Length / 2);
                _log.Clear().Append("…\n").Append(at > 0 ? text[(at + 1)..] : text);
                _lineCount /= 2;
            }

            _log.Append(line).Append('\n');
            _lineCount++;
            LastLine = line;
            Raise(nameof(LogText));
        });
    }

    private void Cancel()
    {
        // Exceptions from Cancel are swallowed.
        try { Cts.Cancel(); } catch { /* já cancelado */ }

        // Ainda na fila: nunca vai rodar — marca de uma vez.
        if (_state == JobState.Queued)
        {
            // A running job is not marked here; it has to observe the token and set its own final
            // state.
            State = JobState.Canceled;
            Message = "Removido da fila.";
        }
    }
}
