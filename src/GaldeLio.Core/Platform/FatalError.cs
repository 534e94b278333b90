using System.Diagnostics;
using System.Runtime.InteropServices;
using GaldeLio.Core.Detection;
using GaldeLio.Core.Services;

namespace GaldeLio.Core.Platform;

/// <summary>Erro que encerra o app: vai para o log e para uma mensagem fora do Avalonia.</summary>
public static class FatalError
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);

    public static void Show(Exception ex)
    {
        Log.Error("Erro fatal", ex);
        var text = "O GaldeLio encontrou um erro e precisa fechar.\n\n" + ex.Message +
                   "\n\nOs detalhes foram salvos em:\n" + Log.FilePath;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                MessageBoxW(IntPtr.Zero, text, "GaldeLio", 0x10 /* MB_ICONERROR */);
                return;
            }
            if (OperatingSystem.IsMacOS())
            {
                var quoted = "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                if (Run("osascript", "-e", $"display dialog {quoted} with title \"GaldeLio\" buttons {{\"OK\"}} with icon stop")) return;
            }
            else if (Run("zenity", "--error", "--title=GaldeLio", "--text=" + text)
                     || Run("kdialog", "--title", "GaldeLio", "--error", text)
                     || Run("xmessage", "-center", text))
                return;
        }
        catch { /* cai na saída de erro */ }
        Console.Error.WriteLine(text);
    }

    /// <summary>Mostra a mensagem com o programa dado, se ele existir no PATH, e espera o usuário fechar.</summary>
    private static bool Run(string program, params string[] args)
    {
        var path = OperatingSystem.IsMacOS() ? "/usr/bin/" + program : DesktopEntry.ResolveProgram(program);
        if (path is null || !File.Exists(path)) return false;
        var psi = new ProcessStartInfo(path) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi);
        if (proc is null) return false;
        proc.WaitForExit();
        return proc.ExitCode == 0;
    }
}
