using System.IO.Pipes;
using System.Text;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Platform;

/// <summary>
/// Uma única janela do GaldeLio por usuário: um <see cref="Mutex"/> nomeado por
/// usuário+máquina marca o dono e um pipe nomeado recebe o pedido "mostrar" de uma segunda
/// execução. Na segunda execução o mutex falha, o pipe da instância de pé recebe o sinal e
/// traz a janela para frente.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    readonly string _name;
    Mutex? _mutex;
    bool _owned;
    CancellationTokenSource? _cts;

    /// <summary>Chamado (na thread do pipe) quando outra execução pede para esta mostrar a janela.</summary>
    public Func<bool>? ActivationHandler { get; set; }

    public SingleInstance(string appId = "GaldeLio")
    {
        // The hash of user and machine keeps the name per user, so other users on the same machine
        // get their own instance.
        _name = appId + "-" + TextUtil.StableHash(Environment.UserName + "@" + Environment.MachineName);
    }

    /// <summary>Toma posse do nome. Devolve falso se já existe uma instância aberta.</summary>
    public bool TryAcquire()
    {
        try
        {
            _mutex = new Mutex(true, @"Global\" + _name, out _owned); // Global: o mesmo em todas as sessões do usuário
            if (!_owned)
            {
                // The mutex exists but may be unowned; WaitOne(0) tries to take it without
                // blocking, and an abandoned mutex from a crashed instance counts as owned.
                try { _owned = _mutex.WaitOne(0); }
                catch (AbandonedMutexException) { _owned = true; }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Controle de instância única indisponível", ex);
            _owned = true; // falha de infra não pode impedir o uso
        }
        // Only the owner listens on the pipe, so a second execution never answers activation
        // requests.
        if (_owned) StartServer();
        return _owned;
    }

    /// <summary>Conecta na instância aberta agora e pede para ela mostrar a janela. Devolve se ela respondeu.</summary>
    public bool SignalExisting()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _name, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.Connect(2000);
            var req = Encoding.UTF8.GetBytes("mostrar\n");
            client.Write(req, 0, req.Length);
            client.Flush();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var buf = new byte[32];
            // The read is bounded to four seconds so a hung instance cannot block the new
            // execution forever.
            var n = client.ReadAsync(buf, cts.Token).AsTask().GetAwaiter().GetResult();
            var reply = Encoding.UTF8.GetString(buf, 0, n).Trim();
            Log.Info("Instância aberta respondeu: " + reply);
            // "iniciando" means the instance is up but has no handler yet, which still counts as a
            // reply.
            return reply == "ok" || reply == "iniciando";
        }
        catch (Exception ex)
        {
            Log.Warn("A instância aberta não respondeu", ex);
            return false;
        }
    }

    void StartServer()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // One server instance per loop pass; maxNumberOfServerInstances 1 serves one
                    // client at a time.
                    await using var server = new NamedPipeServerStream(_name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    var buf = new byte[64];
                    await server.ReadAsync(buf, ct).ConfigureAwait(false); // lê a ordem (o conteúdo não importa)
                    // Replies "ocupado" when the handler returns false or throws, and "iniciando"
                    // when no handler is set yet.
                    var reply = ActivationHandler is { } h ? (SafeCall(h) ? "ok" : "ocupado") : "iniciando";
                    var bytes = Encoding.UTF8.GetBytes(reply + "\n");
                    await server.WriteAsync(bytes, ct).ConfigureAwait(false);
                    await server.FlushAsync(ct).ConfigureAwait(false);
                    try { server.WaitForPipeDrain(); } catch { } // garante que o "ok" chegou lá
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log.Warn("Canal de instância única reiniciado", ex);
                    // Waits a second before recreating the pipe so a recurring failure does not
                    // spin; a cancel during the wait ends the loop.
                    try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { break; }
                }
            }
        }, ct);
    }

    static bool SafeCall(Func<bool> h)
    {
        try { return h(); } catch { return false; }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        // ReleaseMutex only when owned, since releasing an unowned mutex throws.
        try { if (_owned) _mutex?.ReleaseMutex(); } catch { }
        _mutex?.Dispose();
    }
}
