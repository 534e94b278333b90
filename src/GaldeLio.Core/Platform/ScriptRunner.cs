/*
 * Downloads an installer script from the request's URL, rejects a 404 or an HTML page, saves the
 * script in the shared work folder with the platform's line endings, and runs it through
 * PowerShell on Windows or bash elsewhere, with all output appended to a log file. While the
 * process runs, the caller polls it, and LogTail re-reads that log to pass new clean lines to the
 * callback. The result comes from the exit code together with the last line marked as an error.
 * Cleanup removes files older than 15 days from the same folder.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Platform;

// Baixa o instalador oficial (PowerShell/Bash) do portal e dispara esse
// instalador. O app nunca guarda a lógica de instalação: quando ela muda no portal,
// este cliente herda na próxima execução.
public static class ScriptRunner
{
    // Script e log de cada instalação ficam em {Data/instalacoes/<id>-<carimbo>.log|.ps1|.sh}.
    public static string WorkDir
    {
        // The folder is created on every read, so callers can write into it without checking
        // first.
        get { var d = Path.Combine(AppPaths.DataDir, "instalacoes"); Directory.CreateDirectory(d); return d; }
    }

    public static void Cleanup()
    {
        try
        {
            // Any exception ends the whole pass silently, and the remaining old files are left for
            // a later call.
            foreach (var f in Directory.GetFiles(WorkDir))
                if ((DateTime.Now - File.GetLastWriteTime(f)).TotalDays > 15) File.Delete(f);
        }
        catch { /* sem impacto */ }
    }

    // Roda um instalador do portal (Program/Update software).
    //   req            id, URL do script, se precisa de administrador
    //   showWindow     Windows: deixa o PowerShell aparecer com as mensagens (fica
    //                  esperando Enter)
    //   onLine         cada linha do log recebida (já sem sequências ANSI)
    public static async Task<InstallResult> RunAsync(HttpClient http, InstallRequest req,
                                                     bool showWindow, Action<string> onLine,
                                                     CancellationToken ct)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // Sanitize keeps only letters and digits, so an id "vs-code" gives "vscode-<stamp>" as the
        // shared stem of the script and log names.
        var baseName = Sanitize(req.Id) + "-" + stamp;
        var log = Path.Combine(WorkDir, baseName + ".log");
        var windows = OperatingSystem.IsWindows();

        onLine("Baixando o instalador do " + req.Name + " do portal…");
        string content;
        bool htmlType;
        try
        {
            using var resp = await http.GetAsync(req.ScriptUrl, ct).ConfigureAwait(false);
            // A 404 is handled before EnsureSuccessStatusCode so it is reported as ScriptMissing;
            // any other error status throws and ends in the generic catch below.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return new InstallResult(false, null,
                    "O portal ainda não publica um instalador deste software para este sistema.",
                    null, ScriptMissing: true);
            resp.EnsureSuccessStatusCode();
            // The content type only matters in LooksLikeHtml's last check, for bodies that start
            // with "<".
            htmlType = resp.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true;
            content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return new InstallResult(false, null, "Cancelado.", null, Canceled: true); }
        catch (Exception ex)
        {
            Log.Warn("Instalador indisponível: " + req.ScriptUrl, ex);
            return new InstallResult(false, null, "Não foi possível baixar o instalador. Verifique a conexão com a internet.", null);
        }

        if (LooksLikeHtml(content, htmlType))
            return new InstallResult(false, null,
                "O portal não devolveu um instalador válido para este sistema.", null, ScriptMissing: true);

        var script = Path.Combine(WorkDir, baseName + (windows ? ".ps1" : ".sh"));
        // CRLF is first collapsed to LF so that converting LF to CRLF does not double any \r; the
        // UTF-8 BOM lets Windows PowerShell 5.1 read non-ASCII text as UTF-8 instead of the ANSI
        // code page.
        if (windows)
            File.WriteAllText(script, content.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(true));
        else
        {
            File.WriteAllText(script, content.Replace("\r\n", "\n"), new UTF8Encoding(false));
            // The script is owner read, write and execute, with no access for group or others.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var startInfo = BuildStartInfo(script, log, req.Elevate, showWindow);
        onLine(req.Elevate && windows ? "Executando o instalador (o Windows vai pedir permissão)…"
                                      : "Executando o instalador…");
        Log.Info($"Instalação iniciada: {req.Name} ({req.ScriptUrl})");

        Process? proc;
        // The filtered Win32 error code is the case this code reports as the user declining the
        // administrator prompt.
        try { proc = Process.Start(startInfo); }
        catch (Win32Exception wex) when (wex.NativeErrorCode == 1223)
        { return new InstallResult(false, null, "A permissão de administrador foi negada no Windows.", log, Canceled: true); }
        catch (Exception ex)
        { Log.Error("Falha ao iniciar o instalador", ex); return new InstallResult(false, null, "Não foi possível iniciar o instalador: " + ex.Message, log); }

        // With ShellExecute, Process.Start can return null when no new process is started.
        if (proc is null) return new InstallResult(false, null, "Não foi possível iniciar o instalador.", log);

        // Output is never redirected to this process, so the log file is the only channel for
        // progress lines.
        var tail = new LogTail(log);
        using var _ = proc;
        var canceled = false;
        while (!proc.HasExited)
        {
            // Polls every 350 ms; cancelling the token kills the whole process tree and leaves the
            // loop.
            try { await Task.Delay(350, ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                canceled = true;
                // Encerra o instalador junto com os processos filhos.
                try { proc.Kill(entireProcessTree: true); } catch { /* ok */ }
                break;
            }
            foreach (var line in tail.ReadNewLines()) onLine(line);
        }
        try { proc.WaitForExit(3000); } catch { /* ok */ }
        // The final read also emits a last line that has no line break.
        foreach (var line in tail.ReadNewLines(final: true)) onLine(line);

        int? code = null;
        // Reading ExitCode can throw, for example if the process could not be queried, and code
        // then stays null.
        try { code = proc.ExitCode; } catch { /* ok */ }

        if (canceled)
            return new InstallResult(false, code, "Instalação cancelada.", log, Canceled: true);

        // The error line is searched across every line collected, so a script that exits with 0
        // but printed "[erro] ..." is still reported as failed with that line as the message; a
        // null code with no error lines counts as success.
        var err = tail.Lines.LastOrDefault(IsErrorLine);
        if (code is not 0 and not null)
        {
            var msg = err ?? $"O instalador terminou com o código {code}.";
            return new InstallResult(false, code, msg, log);
        }
        if (err != null) return new InstallResult(false, code, err, log);
        return new InstallResult(true, code, "Concluído.", log);
    }

    // O portal às vezes responde com uma página HTML no lugar do script quando
    // o arquivo não existe. Não salvamos isso como se fosse o instalador.
    public static bool LooksLikeHtml(string content, bool htmlContentType = false)
    {
        // Input with fewer than 10 characters after trimming, including empty input, is treated as
        // not a script.
        var t = content.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (t.Length < 10) return true;
        // A leading "#" or "<#" is accepted before any HTML test runs.
        if (t.StartsWith("<#") || t.StartsWith("#")) return false; // bloco/comentário de PowerShell ou shebang
        // Only the first 300 characters, lowercased, are examined; "<html" anywhere in them is
        // enough.
        var head = t[..Math.Min(t.Length, 300)].ToLowerInvariant();
        if (head.StartsWith("<!doctype") || head.StartsWith("<html") || head.StartsWith("<head") ||
            head.StartsWith("<body") || head.StartsWith("<?xml") || head.Contains("<html")) return true;
        return htmlContentType && t.StartsWith("<");
    }

    private static bool IsErrorLine(string line)
    {
        var t = line.TrimStart();
        // Leading whitespace is ignored, so an indented "  [erro] x" still counts as an error
        // line.
        return t.StartsWith("[erro]", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("[ERRO]", StringComparison.Ordinal)
            || t.StartsWith("Não foi possível instalar", StringComparison.OrdinalIgnoreCase)
            || t.StartsWith("Nao foi possivel instalar", StringComparison.OrdinalIgnoreCase);
    }

    private static ProcessStartInfo BuildStartInfo(string script, string log, bool elevate, bool showWindow)
    {
        // Doubles single quotes for PowerShell single-quoted strings: "a'b" becomes "a''b".
        static string Q(string s) => s.Replace("'", "''");

        if (OperatingSystem.IsWindows())
        {
            // Prefers Windows PowerShell in the system directory and falls back to resolving
            // powershell.exe through PATH.
            var ps = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(ps)) ps = "powershell.exe";

            // Visível: espelha a saída no console e no log e espera o Enter no fim.
            // Invisível: grava só no log e devolve o exit code do script.
            var args = showWindow
                ? $"-NoProfile -ExecutionPolicy Bypass -Command \"& '{Q(script)}' *>&1 | Tee-Object -FilePath '{Q(log)}'; Write-Host ''; Read-Host 'Pressione Enter para fechar' | Out-Null\""
                : $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"& '{Q(script)}' *>> '{Q(log)}'; exit $LASTEXITCODE\"";

            var psi = new ProcessStartInfo(ps, args) { WorkingDirectory = Path.GetTempPath() };
            // Elevation with Verb "runas" needs ShellExecute, and the visible console uses it too;
            // only a hidden, non-elevated run starts directly with no window.
            if (elevate || showWindow)
            {
                psi.UseShellExecute = true; // ShellExecute: escala com Verb=runas / UAC
                if (elevate) psi.Verb = "runas";
                psi.WindowStyle = showWindow ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
            }
            else
            {
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
            }
            return psi;
        }
        else
        {
            // /bin/bash (macOS e a maioria dos Linux); sem ele, resolve pelo PATH
            var bash = File.Exists("/bin/bash") ? "/bin/bash" : "/usr/bin/env";
            var psi = new ProcessStartInfo(bash)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            // When bash is reached through env, "bash" must be the first argument so that env
            // finds it on PATH.
            if (bash == "/usr/bin/env") psi.ArgumentList.Add("bash");

            // POSIX quoting: each ' becomes '\'' (close the quote, add an escaped quote, reopen),
            // so "a'b" becomes a'\''b inside the quotes.
            var scriptArg = script.Replace("'", "'\\''");
            var logArg = log.Replace("'", "'\\''");
            psi.ArgumentList.Add("-c");
            // exec makes the -c shell become the script's bash; stdout and stderr are appended to
            // the log, and stdin from /dev/null makes prompts read end-of-file.
            psi.ArgumentList.Add($"exec {(bash == "/usr/bin/env" ? "bash" : bash)} '{scriptArg}' >> '{logArg}' 2>&1 < /dev/null");
            // TERM=dumb asks tools for plain output, and any escape codes that remain are stripped
            // by LogTail.
            psi.Environment["TERM"] = "dumb";
            return psi;
        }
    }

    private static string Sanitize(string s) => new([.. s.Where(char.IsLetterOrDigit)]);

    // O que o subprocesso pôs no log durante a execução
    public sealed class LogTail
    {
        /// <summary>
        /// _emitted is the index in the split text of the first line not yet returned, because the
        /// whole file is re-read on each call.
        /// </summary>
        private int _emitted;
        public List<string> Lines { get; } = [];

        public LogTail(string path) => _path = path;
        private readonly string _path;

        public IEnumerable<string> ReadNewLines(bool final = false)
        {
            string text;
            try
            {
                // Reading before the script has created the log just returns nothing.
                if (!File.Exists(_path)) return [];
                // O processo ainda escreve no log: abre compartilhando o arquivo.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // Reads up to the length seen when the file was opened, looping because Read may
                // return fewer bytes.
                var all = new byte[fs.Length];
                var read = 0;
                while (read < all.Length)
                {
                    var n = fs.Read(all, read, all.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                text = Decode(all, read);
            }
            catch { return []; }

            // After the split, the last element is an incomplete line or "". For "a\nb" a normal
            // read returns "a" and sets _emitted to 1; for a later "a\nb\n" it returns "b"; the
            // final read reaches the trailing "", which is dropped.
            var assembled = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // A última linha ainda sem quebra só é emitida na leitura final.
            var last = final ? assembled.Length : assembled.Length - 1;
            var newLines = new List<string>();
            for (var i = _emitted; i < last; i++)
            {
                var clean = Ansi.Replace(assembled[i], "").TrimEnd();
                if (!final || i != assembled.Length - 1 || clean.Length > 0)
                    newLines.Add(clean);
            }
            // _emitted only moves forward, so a shorter re-read never repeats earlier lines.
            if (last > _emitted) _emitted = last;
            // Lines keeps only non-empty lines, and these are what RunAsync searches for errors.
            Lines.AddRange(newLines.Where(l => l.Length > 0));
            return [.. newLines.Where(l => l.Length > 0)];
        }

        private static string Decode(byte[] b, int len)
        {
            // A BOM decides the encoding and is left out of the decoded text.
            if (len >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, len - 2);   // UTF-16LE
            if (len >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, len - 3);
            // sem BOM: detecta UTF-16LE pelos bytes nulos; senão UTF-8.
            var zeros = 0;
            // Counts zero bytes at odd offsets in the first 200 bytes, where ASCII text in
            // UTF-16LE has zero high bytes: for 100 such bytes, 50 zeros exceed 100/4 = 25.
            for (var i = 1; i < Math.Min(len, 200); i += 2) if (b[i] == 0) zeros++;
            // An odd trailing byte is dropped so that UTF-16 decoding uses whole code units.
            if (len > 8 && zeros > Math.Min(len, 200) / 4) return Encoding.Unicode.GetString(b, 0, len - len % 2);
            return Encoding.UTF8.GetString(b, 0, len);
        }
    }

    /// <summary>
    /// Matches CSI sequences (ESC, "[", parameter bytes, intermediate bytes, one final byte), such
    /// as ESC[32m.
    /// </summary>
    private static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);
}
