using System.Text.RegularExpressions;

namespace GaldeLio.Core.Services;

/// <summary>Leitura e comparação de números de versão ("v1.4.2", "Versão 18.28").</summary>
public static class VersionUtil
{
    private static readonly Regex Number = new(@"\d+(?:\.\d+){1,3}", RegexOptions.Compiled);

    /// <summary>O número de versão dentro do texto, ou null. "1.2.3.0" vira "1.2.3".</summary>
    public static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = Number.Match(text);
        if (!m.Success) return null;
        var parts = m.Value.Split('.');
        return parts.Length == 4 && parts[3].TrimStart('0').Length == 0 ? string.Join('.', parts[..3]) : m.Value;
    }

    /// <summary>Compara parte a parte como números ("1.10" &gt; "1.9"); parte ausente vale 0.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    /// <summary>Verdadeiro só quando as duas versões são conhecidas e a candidata é maior.</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        var c = Clean(candidate);
        var v = Clean(current);
        return c is not null && v is not null && Compare(c, v) > 0;
    }

    private static long[] Parts(string? version) =>
        (Clean(version) ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries)
                              .Select(p => long.TryParse(p, out var n) ? n : 0).ToArray();
}
