/*
 * Tests that ScriptRunner downloads a shell script from a LocalServer, runs it and streams its
 * output as plain lines. They also check that an error line fails the run, that missing or HTML
 * scripts are not run, and that cancellation stops it. One more test checks that
 * SelfUpdater.FindHash picks a file's SHA-256 out of a checksum list.
 */
using GaldeLio.Core.Platform;
using Xunit;

namespace GaldeLio.Tests;

public class ScriptRunnerTests
{
    /// <summary>
    /// Runs the script served at path and collects every streamed line. When cancelOn is given, the
    /// token is canceled from inside the callback as soon as that exact line arrives.
    /// </summary>
    private static async Task<(InstallResult Result, List<string> Lines)> Run(LocalServer server, string path, CancellationTokenSource? cts = null, string? cancelOn = null)
    {
        using var http = new HttpClient();
        var lines = new List<string>();
        // The callback cancels this same source, so a caller-supplied source lets the test cancel
        // from outside too.
        cts ??= new CancellationTokenSource();
        var request = new InstallRequest("prisma", "EvvoTro Prisma", server.Base + path.TrimStart('/'), false, false);
        var result = await ScriptRunner.RunAsync(http, request, false, line =>
        {
            // The lock keeps additions to the list serialized if the callback runs on more than
            // one thread.
            lock (lines) lines.Add(line);
            if (line == cancelOn) cts.Cancel();
        }, cts.Token);
        return (result, lines);
    }

    [Fact]
    public async Task Runs_script_and_streams_its_lines()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        // The second echo wraps its text in ANSI color codes; asserting an exact "passo 2" element
        // shows the codes are stripped from streamed lines.
        server.Files["/ok.sh"] = ("text/x-sh", "#!/bin/bash\necho 'passo 1'\nprintf '\\033[32mpasso 2\\033[0m\\n'\n");

        var (result, lines) = await Run(server, "/ok.sh");

        Assert.True(result.Ok, result.Message);
        Assert.Equal(0, result.ExitCode);
        Assert.Contains("passo 1", lines);
        Assert.Contains("passo 2", lines);
        Assert.True(File.Exists(result.LogPath));
    }

    [Fact]
    public async Task Error_line_fails_even_with_exit_code_zero()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        server.Files["/erro.sh"] = ("text/plain", "#!/bin/bash\necho instalando\necho '[erro] Sem espaço em disco'\necho fim\n");

        // The script exits 0, but a line starting with "[erro]" still makes the run fail, and that
        // line becomes the message.
        var (result, _) = await Run(server, "/erro.sh");

        Assert.False(result.Ok);
        Assert.Equal("[erro] Sem espaço em disco", result.Message);
    }

    [Fact]
    public async Task Missing_script_and_html_page_are_not_run()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        server.Files["/pagina.sh"] = ("text/html", "<!DOCTYPE html><html><body>Não encontrado</body></html>");

        // "/nada.sh" is not in Files, so the server answers 404; "/pagina.sh" is served as
        // text/html. Both count as a missing script, and the HTML one gets no log file.
        var (missing, _) = await Run(server, "/nada.sh");
        var (html, _) = await Run(server, "/pagina.sh");

        Assert.True(missing.ScriptMissing);
        Assert.True(html.ScriptMissing);
        Assert.Null(html.LogPath);
    }

    [Fact]
    public async Task Cancel_stops_the_running_script()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        server.Files["/lento.sh"] = ("text/plain", "#!/bin/bash\necho comecou\nsleep 30\necho terminou\n");
        var started = DateTime.Now;

        var (result, lines) = await Run(server, "/lento.sh", cancelOn: "comecou");

        Assert.True(result.Canceled);
        Assert.False(result.Ok);
        Assert.DoesNotContain("terminou", lines);
        // The script sleeps 30 seconds, so finishing in under 20 shows the process was stopped
        // rather than waited for.
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void SelfUpdater_FindHash_takes_the_sha256_of_that_file_only()
    {
        var hash = new string('A', 64);
        var sums = $"# gerado pelo build\n{new string('1', 64)}  GaldeLio-Setup-1.2.0.exe\n{hash} *dist/GaldeLio-Setup-1.3.0.exe\nabc123  GaldeLio-Setup-1.4.0.exe\n";

        // The file name matches regardless of case and of a "*dist/" prefix. The hash comes back
        // lowercase, the "#" line is skipped, and the short "abc123" entry is not accepted.
        Assert.Equal(hash.ToLowerInvariant(), SelfUpdater.FindHash(sums, "galdelio-setup-1.3.0.exe"));
        Assert.Null(SelfUpdater.FindHash(sums, "GaldeLio-Setup-1.4.0.exe"));
        Assert.Null(SelfUpdater.FindHash(sums, "GaldeLio-Setup-9.9.9.exe"));
    }
}
