using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Platform;

/// <summary>
/// Atualização do próprio aplicativo: puxa o instalador mais novo publicado no portal, confere
/// o SHA-256 com o <c>SHA256SUMS</c> do portal e executa o instalador silencioso. Se a troca
/// falhar e o instalador desfizer as mudanças, o motivo fica no log e é mostrado no próximo começo.
/// </summary>
public static class SelfUpdater
{
    /// <summary>Pasta onde o instalador novo fica guardado até ser executado.</summary>
    public static string Folder
    {
        get
        {
            var dir = Path.Combine(AppPaths.DataDir, "atualizacao");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Nome do instalador conforme o release nomeia (GaldeLio-Setup-VERSAO.exe).</summary>
    public static string SetupFileName(string version) => "GaldeLio-Setup-" + version + ".exe";

    /// <summary>
    /// Baixa o instalador da plataforma atual, confere o SHA-256 com o <c>SHA256SUMS</c> publicado
    /// no próprio portal e apaga instaladores de versões anteriores. Devolve o caminho do arquivo.
    /// Lança exceção com a mensagem pronta para o povo se algo falhar.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, string portalBase, string version,
        Action<string> onLine, CancellationToken ct)
    {
        // Without the trailing slash, appending "SHA256SUMS" or "windows/" would glue onto the
        // last path segment of the portal address.
        if (!portalBase.EndsWith("/")) portalBase += "/";
        var file = SetupFileName(version);
        var dest = Path.Combine(Folder, file);

        // Limpa os instaladores antigos para não entupir a pasta de atualização.
        foreach (var other in Directory.GetFiles(Folder, "GaldeLio-Setup-*.exe"))
            if (!string.Equals(other, dest, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(other); } catch { }

        onLine("Consultando o SHA256SUMS do portal…");
        var sums = await http.GetStringAsync(portalBase + "SHA256SUMS", ct).ConfigureAwait(false);
        // The expected hash comes from the portal before any download, so a missing entry aborts
        // without fetching the installer at all.
        var expected = FindHash(sums, file)
                       ?? throw new InvalidOperationException(
                           "O SHA256SUMS do portal não traz o arquivo " + file +
                           ". Publique o SHA256SUMS gerado pelo build junto do instalador.");

        // Se o mesmo instalador já está baixado e bate com o hash, não baixa de novo.
        if (File.Exists(dest) && Hash(dest) == expected)
        {
            onLine("Instalador já baixado e conferido.");
            return dest;
        }

        var url = portalBase + "windows/" + file;
        onLine("Baixando " + file + "…");
        // The download is written to a ".parcial" file first, so an interrupted or rejected
        // download never sits under the final setup name.
        var tmp = dest + ".parcial";
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"O portal não tem o instalador {file} (HTTP {(int)resp.StatusCode}).");
            var total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long read = 0;
                int lastPct = -1; var lastReport = DateTime.MinValue;
                int n;
                while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                    read += n;
                    if (total is > 0)
                    {
                        // Worked example: 31457280 bytes read of 62914560 gives 50; multiplying
                        // before dividing keeps whole percent steps instead of truncating to zero.
                        var pct = (int)(read * 100 / total.Value);
                        // Reports only on a new percentage that is a multiple of ten, or after
                        // more than two seconds since the last report, to keep the progress lines
                        // sparse.
                        if (pct != lastPct && (pct % 10 == 0 || (DateTime.Now - lastReport).TotalSeconds > 2))
                        {
                            lastPct = pct; lastReport = DateTime.Now;
                            onLine($"Baixando… {pct}% ({read / 1048576.0:0.0} de {total.Value / 1048576.0:0.0} MB)");
                        }
                    }
                }
            }
        }

        onLine("Conferindo a integridade (SHA-256)…");
        // The hash is checked on the temporary file, and only a matching file is renamed to the
        // final name.
        if (Hash(tmp) != expected)
        {
            try { File.Delete(tmp); } catch { }
            throw new InvalidOperationException(
                "O instalador baixado não confere com o SHA256SUMS do portal. A atualização foi cancelada por segurança.");
        }
        // Overwrite is allowed because a stale dest with a wrong hash can remain from the earlier
        // reuse check.
        File.Move(tmp, dest, true);
        onLine("Instalador conferido.");
        return dest;
    }

    /// <summary>
    /// Executa o instalador silencioso, elevado com «runas»; a saída do instalador fica gravada
    /// no log da pasta de atualização.
    /// </summary>
    public static LaunchResult StartSetup(string setupPath)
    {
        var log = Path.Combine(Folder, "instalacao.log");
        try
        {
            var psi = new ProcessStartInfo(setupPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "/SILENT /NORESTART /SP- /NOCLOSEAPPLICATIONS /LOG=\"" + log + "\"",
                WorkingDirectory = Folder
            };
            // The process handle is disposed at once; the updater does not wait for the installer
            // to finish.
            using (Process.Start(psi)) { }
            Log.Info("Instalador da atualização iniciado: " + setupPath);
            return LaunchResult.Success(log);
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223) // ERROR_CANCELLED do UAC
        {
            return LaunchResult.Fail("A permissão de administrador foi negada. A atualização não foi feita.");
        }
        catch (Exception ex)
        {
            Log.Error("Falha ao abrir o instalador da atualização", ex);
            return LaunchResult.Fail("Não foi possível abrir o instalador: " + ex.Message);
        }
    }

    /// <summary>
    /// Se a última atualização falhou e o instalador desfez a troca (rollback), o log guarda o
    /// motivo. Lê esse rastro, descobre a causa e arquiva o arquivo (vira ".lido") para não
    /// repetir o aviso. Devolve a mensagem pronta para mostrar ao povo, com o trecho técnico do
    /// próprio instalador, ou <c>null</c> quando não houve falha.
    /// </summary>
    public static string? ReadFailedUpdate()
    {
        try
        {
            var log = Path.Combine(Folder, "instalacao.log");
            if (!File.Exists(log)) return null;
            var lines = File.ReadAllLines(log);
            // The log is renamed before it is inspected, so each log yields at most one warning
            // even when it holds no failure.
            File.Move(log, log + ".lido", true);
            if (!lines.Any(l => l.Contains("Rolling back changes", StringComparison.OrdinalIgnoreCase)
                                || l.Contains("Desfazendo", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            // A causa real vem depois da linha "Exception message:"; sem ela, vale a última linha com "Error".
            int i = Array.FindIndex(lines, l => l.Contains("Exception message:", StringComparison.OrdinalIgnoreCase));
            var raw = i >= 0 && i + 1 < lines.Length
                ? lines[i + 1]
                : lines.LastOrDefault(l => l.Contains("Error", StringComparison.OrdinalIgnoreCase));
            // Removes the first two whitespace-separated tokens, the log date and time, from the
            // chosen line.
            raw = raw is null ? "" : Regex.Replace(raw, @"^\S+\s+\S+\s+", "").Trim(); // tira a data/hora do log
            Log.Warn("Atualização anterior desfeita pelo instalador: " + raw);
            return string.IsNullOrWhiteSpace(raw) ? "o instalador não conseguiu substituir os arquivos" : raw;
        }
        catch
        {
            // Any failure reading or renaming the log is treated as "no failed update".
            return null;
        }
    }

    /// <summary>
    /// Apaga as cópias antigas (*.old) que ficaram na pasta do app.
    /// </summary>
    public static void CleanupOldFiles()
    {
        try { foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.old")) try { File.Delete(f); } catch { } } catch { }
    }

    /// <summary>Hash SHA-256 correspondente ao nome de arquivo dentro do SHA256SUMS (<c>sha256sum</c>).</summary>
    public static string? FindHash(string sums, string fileName)
    {
        foreach (var raw in sums.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Splits into at most two parts, so file names containing spaces stay whole in
            // parts[1].
            var parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            var name = parts[1].Trim().TrimStart('*').Trim(); // "*" de modo binário do sha256sum
            // Only the last path segment is compared, so "dist/GaldeLio-Setup-1.2.exe" matches
            // "GaldeLio-Setup-1.2.exe".
            if (name.Contains('/')) name = name[(name.LastIndexOf('/') + 1)..];
            // Requires 64 characters, the length of a SHA-256 hex digest; lines with other hash
            // lengths are skipped.
            if (string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase) && parts[0].Length == 64)
                return parts[0].ToLowerInvariant();
        }
        return null;
    }

    static string Hash(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
