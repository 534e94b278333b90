/*
 * Test infrastructure shared by all tests: a headless Avalonia application, TempHome and
 * LocalServer. TempHome points the app data folder, HOME and the XDG variables at a fresh
 * temporary directory and puts them back on Dispose. LocalServer is a loopback HTTP server that
 * answers from an in-memory map of paths. Because these change process-wide state, tests are not
 * run in parallel.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using GaldeLio.Core.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GaldeLio.Tests.TestApp))]
// AppPaths e as variáveis HOME/XDG são globais do processo: um teste por vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldeLio.Tests;

public static class TestApp
{
    /// <summary>
    /// Runs the app's App class on Avalonia's headless platform, so UI code can run in tests
    /// without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Pasta temporária que vira a pasta de dados, HOME e XDG do teste.</summary>
public sealed class TempHome : IDisposable
{
    private readonly Dictionary<string, string?> _saved = new();

    public TempHome()
    {
        Root = Directory.CreateTempSubdirectory("galdelio-").FullName;
        // Points the app's data folder at "dados" under Root, and the HOME and XDG variables at
        // folders created there too.
        AppPaths.Override(Dir("dados"));
        SetEnv("HOME", Dir("home"));
        SetEnv("XDG_DATA_HOME", Dir("home/.local/share"));
        SetEnv("XDG_DATA_DIRS", Dir("sistema"));
        SetEnv("XDG_CONFIG_HOME", Dir("home/.config"));
    }

    public string Root { get; }

    public string Dir(string relative)
    {
        var d = Path.Combine(Root, relative);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Grava um arquivo (criando as pastas); executável quando pedido.</summary>
    public string File(string relative, string content, bool executable = false)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        // Only the owner gets read, write and execute permission, which is enough for tests to
        // start the file directly.
        if (executable) System.IO.File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private void SetEnv(string name, string value)
    {
        // TryAdd keeps only the first saved value, so setting the same variable twice still
        // restores the value from before the test.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        // Deletion errors are ignored so cleanup never fails a test that already passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>Servidor HTTP em 127.0.0.1 que responde com o mapa de caminhos dado (404 no resto).</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, (string Type, string Body)> Files { get; } = new();
    public string Base { get; }

    public LocalServer()
    {
        // Binding port 0 makes the OS pick a free port; the probe is then stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Base);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Paths must match a key exactly, so "/download/" needs its trailing slash; unknown
            // paths get a 404 with an empty body.
            var path = ctx.Request.Url!.AbsolutePath;
            if (Files.TryGetValue(path, out var file))
            {
                var bytes = Encoding.UTF8.GetBytes(file.Body);
                ctx.Response.ContentType = file.Type;
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            else ctx.Response.StatusCode = 404;
            // Requests are handled one at a time, and each response is closed before the next
            // request is accepted.
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
