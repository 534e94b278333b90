using System.Globalization;
using System.Text;

namespace GaldeLio.Core.Services;

/// <summary>Utilidades de texto: comparação sem acentos, hash estável, nomes legíveis e siglas.</summary>
public static class TextUtil
{
    /// <summary>Minúsculas, sem acentos, só letras e dígitos ("São Paulo Ltda." → "saopauloltda").</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Hash FNV-1a de 32 bits em hexadecimal: o mesmo em todo processo (string.GetHashCode não é).</summary>
    public static string StableHash(string text)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(text ?? "")) h = unchecked((h ^ b) * 16777619);
        return h.ToString("x8");
    }

    /// <summary>Título legível a partir de um caminho ou nome de arquivo ("prisma_studio.AppImage" → "Prisma Studio").</summary>
    public static string PrettyName(string pathOrName)
    {
        var name = Path.GetFileName((pathOrName ?? "").TrimEnd('/', '\\'));
        var ext = Path.GetExtension(name);
        if (ext.Length > 1 && !ext[1..].All(char.IsDigit)) name = name[..^ext.Length];
        var words = name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => char.ToUpper(w[0]) + w[1..]);
        var pretty = string.Join(" ", words);
        return pretty.Length > 0 ? pretty : name;
    }

    /// <summary>Até duas iniciais maiúsculas, para o card sem ícone ("Prisma Studio" → "PS").</summary>
    public static string Monogram(string name)
    {
        var initials = (name ?? "").Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(w => w.FirstOrDefault(char.IsLetterOrDigit))
                                   .Where(c => c != default)
                                   .Take(2);
        return new string(initials.Select(char.ToUpper).ToArray());
    }
}
