using System.Reflection;

namespace GaldeLio.Core.Services;

/// <summary>Versões publicadas: a do próprio GaldeLio e as dos softwares do portal.</summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>Pasta do GaldeLio no site de downloads (versao.txt, instaladores, SHA256SUMS).</summary>
    public const string DownloadsBase = "https://downloads.example/download/galdelio/";

    /// <summary>Versão deste executável, como o arquivo de build a define (ex.: 1.0.0).</summary>
    public static string CurrentVersion
    {
        get
        {
            var asm = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return VersionUtil.Clean(info?.Split('+')[0]) ?? VersionUtil.Clean(asm.GetName().Version?.ToString()) ?? "0.0.0";
        }
    }

    /// <summary>Instalador do GaldeLio para este sistema.</summary>
    public static string SelfInstallScriptUrl => DownloadsBase +
        (OperatingSystem.IsWindows() ? "instalar-windows.ps1" : OperatingSystem.IsMacOS() ? "instalar-mac.sh" : "instalar-linux.sh");

    /// <summary>Comando de uma linha que instala o GaldeLio pelo terminal.</summary>
    public static string InstallCommand => OperatingSystem.IsWindows()
        ? $"irm {SelfInstallScriptUrl} | iex"
        : $"curl -fsSL {SelfInstallScriptUrl} | bash";

    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Versão de um versao.txt; null em qualquer falha.</summary>
    public async Task<string?> GetRemoteVersionAsync(string url)
    {
        try
        {
            using var resp = await Http.GetAsync(url).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            return VersionUtil.Clean(line);
        }
        catch (Exception ex)
        {
            Log.Warn("Versão indisponível em " + url, ex);
            return null;
        }
    }

    /// <summary>A primeira versão que responder, na ordem dada.</summary>
    public async Task<string?> GetFirstVersionAsync(IEnumerable<string> urls)
    {
        foreach (var url in urls)
            if (await GetRemoteVersionAsync(url).ConfigureAwait(false) is { } version) return version;
        return null;
    }

    /// <summary>Versão que a página do portal mostra para o software deste nome; null quando não aparece.</summary>
    public async Task<string?> GetVersionFromPortalAsync(string portal, string name)
    {
        try
        {
            var html = await Http.GetStringAsync(portal).ConfigureAwait(false);
            var wanted = TextUtil.Normalize(name);
            return PortalDiscovery.Parse(html, portal)
                .FirstOrDefault(e => TextUtil.Normalize(e.Name) == wanted)?.PortalVersion;
        }
        catch (Exception ex)
        {
            Log.Warn("Página do portal indisponível", ex);
            return null;
        }
    }

    public void Dispose() => Http.Dispose();
}
