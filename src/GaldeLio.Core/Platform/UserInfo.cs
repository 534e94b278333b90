using System.Runtime.InteropServices;
using System.Text;

namespace GaldeLio.Core.Platform;

/// <summary>
/// Primeiro nome de exibição do Windows, usado na saudação do cabeçalho. Lê o Display name da
/// conta (GetUserNameExW → NameDisplay); mesmo assim cai no login quando a máquina não o resolve.
/// </summary>
public static class UserInfo
{
    [DllImport("Secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetUserNameExW(int nameFormat, StringBuilder userName, ref uint userNameSize);

    /// <summary>Primeiro nome a partir do display name (ou do login quando o nome real não está no AD/conta local).</summary>
    public static string FirstName()
    {
        string? display = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var sb = new StringBuilder(256);
                uint size = (uint)sb.Capacity;
                // The size passed is the buffer capacity in characters; on failure display stays
                // null and the login is used.
                if (GetUserNameExW(3 /*NameDisplay*/, sb, ref size))
                    display = sb.ToString();
            }
            else if (File.Exists("/etc/passwd"))
            {
                // O "nome completo" que o Linux guarda no cadastro do usuário (campo GECOS),
                // se o administrador tiver preenchido; senão cai no login.
                var user = Environment.UserName;
                // The trailing colon keeps "ana" from matching a line for "anabela".
                var line = File.ReadLines("/etc/passwd").FirstOrDefault(l => l.StartsWith(user + ":"));
                var fields = line?.Split(':');
                if (fields is { Length: > 4 })
                    display = fields[4].Split(',')[0];
            }
        }
        catch { }
        var raw = (string.IsNullOrWhiteSpace(display) ? Environment.UserName : display!).Trim();
        if (string.IsNullOrEmpty(raw)) return "";
        // Also splits on '\\' and '.', so a login like "DOMINIO\\joao.silva" would become
        // "DOMINIO" here; the first token is taken as is.
        raw = raw.Split(new[] { ' ', '.', '_', '\\' })[0];
        if (raw.Length == 0) return "";
        // Example: "mARIA" becomes "Maria".
        return char.ToUpper(raw[0]) + (raw.Length > 1 ? raw[1..].ToLower() : "");
    }
}
