using System.Text.Json.Serialization;

namespace GaldeLio.Core.Models;

/// <summary>Tipo de lançamento de um app instalado.</summary>
public enum LaunchKind
{
    /// <summary>Executável (Windows .exe ou Linux AppImage/binário).</summary>
    Executable,
    /// <summary>Pacote .app no macOS.</summary>
    MacBundle,
    /// <summary>Atalho .desktop no Linux sem executável único (instalações .deb/snap).</summary>
    DesktopEntry,
    /// <summary>Delegar ao shell (ex.: start "" "arquivo.lnk").</summary>
    ShellOpen,
}

/// <summary>
/// Software EvvoTro localizado na máquina. É o que o motor realmente executa, para (reiniciar) e identifica
/// (versão, ícone, caminho).
/// </summary>
public sealed class DetectedApp
{
    /// <summary>Identificador do catálogo (chave de favoritos e usos). Quando não há correspondência: "x-&lt;hash&gt;".</summary>
    public string Id { get; set; } = "";
    /// <summary>Nome amigável (do catálogo ou derivado do caminho).</summary>
    public string Name { get; set; } = "";
    /// <summary>Caminho de lançamento (executável, .app, .desktop ou ShortcutPath/.lnk como fallback).</summary>
    public string Path { get; set; } = "";
    /// <summary>
    /// Only Executable is assigned by the Windows detector.
    /// </summary>
    public LaunchKind Kind { get; set; } = LaunchKind.Executable;
    /// <summary>Caminho do processo a monitorar/matar (null = usar <see cref="Path"/>). Ex.: macOS usa Contents/MacOS/&lt;bin&gt;.</summary>
    public string? ProcessPath { get; set; }
    /// <summary>
    /// Null when the shortcut has no arguments. Arguments are also part of the dedup key together
    /// with Path.
    /// </summary>
    public string? Arguments { get; set; }
    public string? WorkingDirectory { get; set; }
    /// <summary>Linha Exec do .desktop (Linux).</summary>
    public string? ExecLine { get; set; }
    /// <summary>Versão do software (quando disponível).</summary>
    public string? Version { get; set; }
    /// <summary>Fonte da detecção ("atalho", "registro", "pasta", "desktop", "app bundle") — informativo.</summary>
    public string Source { get; set; } = "";
    /// <summary>Arquivo de onde o ícone deve ser extraído (exe, .app, pasta.png, PNG oficial...). Padrão: o próprio <see cref="Path"/>.</summary>
    public string? IconSource { get; set; }
    /// <summary>Programa adicionado manualmente pelo usuário.</summary>
    public bool IsCustom { get; set; }

    /// <summary>
    /// Computed, not serialized. It checks only that Path is non-blank, not that the file exists.
    /// </summary>
    [JsonIgnore]
    public bool CanLaunch => !string.IsNullOrWhiteSpace(Path);
}
