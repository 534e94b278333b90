using System.Text;

namespace GaldeLio.Core.Detection;

/// <summary>Atalho .desktop (Desktop Entry Specification): só o grupo [Desktop Entry].</summary>
public sealed class DesktopEntry
{
    /// <summary>
    /// Keys are compared case-sensitively, so "name" is not read as "Name".
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public string? Name => Get("Name");
    public string? Exec => Get("Exec");
    public string? Icon => Get("Icon");
    /// <summary>Chave Path: a pasta de trabalho do programa.</summary>
    public string? WorkDir => Get("Path");
    public bool IsApplication => string.Equals(Get("Type"), "Application", StringComparison.Ordinal);
    /// <summary>
    /// Both keys are compared with IsTrue, which ignores case, so "True" also hides the entry.
    /// </summary>
    public bool IsHidden => IsTrue(Get("Hidden")) || IsTrue(Get("NoDisplay"));

    /// <summary>Valor de uma chave do grupo (sem variante de idioma), já sem os escapes.</summary>
    public string? Get(string key) => _values.TryGetValue(key, out var v) ? v : null;

    /// <summary>Lê o arquivo; null quando ilegível ou sem o grupo [Desktop Entry].</summary>
    public static DesktopEntry? Load(string path)
    {
        try
        {
            var entry = new DesktopEntry();
            string? group = null;
            var found = false;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // The group name is the text between the brackets, untrimmed, so "[ Desktop
                    // Entry ]" does not count.
                    group = line[1..^1];
                    // Once set, found stays true. Keys from later groups are still skipped by the
                    // group check below.
                    found |= group == "Desktop Entry";
                    continue;
                }
                if (group != "Desktop Entry") continue;
                var eq = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '=', which would give an empty
                // key.
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                // A primeira ocorrência vale; chaves localizadas (Name[pt_BR]) ficam de fora.
                if (!key.Contains('[')) entry._values.TryAdd(key, Unescape(line[(eq + 1)..].Trim()));
            }
            return found ? entry : null;
        }
        catch { return null; }
    }

    /// <summary>Argumentos da linha Exec pelas regras de aspas da especificação, sem os códigos de campo.</summary>
    public static List<string> ParseExec(string? exec)
    {
        var args = new List<string>();
        if (string.IsNullOrWhiteSpace(exec)) return args;
        var current = new StringBuilder();
        // onlyFieldCode marks a token made of nothing but a field code, such as "%U". Flush drops
        // that token.
        bool inQuotes = false, hasToken = false, onlyFieldCode = false;

        void Flush()
        {
            // Example: `app %U` gives ["app"]. A bare `""` sets hasToken with nothing appended, so
            // it is kept as an empty argument.
            if (hasToken && !(onlyFieldCode && current.Length == 0)) args.Add(current.ToString());
            current.Clear();
            hasToken = onlyFieldCode = false;
        }

        for (var i = 0; i < exec.Length; i++)
        {
            var c = exec[i];
            // Inside quotes a backslash escapes only ", `, $ and \. Any other backslash stays
            // literal.
            if (inQuotes)
            {
                if (c == '"') inQuotes = false;
                else if (c == '\\' && i + 1 < exec.Length && "\"`$\\".Contains(exec[i + 1])) current.Append(exec[++i]);
                else current.Append(c);
                continue;
            }
            if (c == ' ' || c == '\t') { Flush(); continue; }
            hasToken = true;
            if (c == '"') { inQuotes = true; continue; }
            // A '%' as the last character has no code after it and is kept literally. An unknown
            // code is dropped together with its '%'.
            if (c == '%' && i + 1 < exec.Length)
            {
                // "%%" gives a literal '%'. In "--file=%f" the code follows text, so onlyFieldCode
                // stays false and "--file=" is kept.
                var code = exec[++i];
                if (code == '%') current.Append('%');
                else if ("fFuUickdDnNvm".Contains(code)) onlyFieldCode = current.Length == 0;
                continue;
            }
            current.Append(c);
        }
        Flush();
        return args;
    }

    /// <summary>Caminho absoluto existente, ou o primeiro achado no PATH; null quando não existe.</summary>
    public static string? ResolveProgram(string? program)
    {
        if (string.IsNullOrWhiteSpace(program)) return null;
        // A rooted path is returned only if it exists, and PATH is not searched for it.
        if (Path.IsPathRooted(program)) return File.Exists(program) ? program : null;
        // PATH entries are tried in order and empty entries are skipped. The first existing file
        // wins, and its execute bit is not checked.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, program);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static bool IsTrue(string? value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    private static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // A lone backslash at the end of the value is kept.
            if (value[i] != '\\' || i + 1 == value.Length) { sb.Append(value[i]); continue; }
            var n = value[++i];
            // Unknown escapes keep their backslash, so "\q" stays "\q".
            sb.Append(n switch { 's' => " ", 'n' => "\n", 't' => "\t", 'r' => "\r", '\\' => "\\", _ => "\\" + n });
        }
        return sb.ToString();
    }
}
