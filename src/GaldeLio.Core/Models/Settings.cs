/*
 * Defines the per-user settings document and its nested records as plain classes that
 * System.Text.Json fills through the JsonPropertyName keys, so the stored keys stay in Portuguese
 * while the C# names are English. The property initializers are the values kept when a key is
 * absent from the file.
 */
using System.Text.Json.Serialization;

namespace GaldeLio.Core.Models;

/// <summary>settings.json por usuário: favoritos, ocultos, estatísticas, janela e preferências.</summary>
public sealed class Settings
{
    /// <summary>
    /// Changing any JsonPropertyName string stops existing settings files from filling that
    /// property, while renaming only the C# property leaves them readable.
    /// </summary>
    [JsonPropertyName("favoritos")]
    public List<string> Favorites { get; set; } = new();

    [JsonPropertyName("ocultos")]
    public List<string> Hidden { get; set; } = new();

    [JsonPropertyName("usos")]
    public Dictionary<string, UsageInfo> Usage { get; set; } = new();

    [JsonPropertyName("personalizados")]
    public List<CustomApp> CustomApps { get; set; } = new();

    [JsonPropertyName("tema")]
    public string Theme { get; set; } = "escuro";

    /// <summary>grade | lista | compacto</summary>
    [JsonPropertyName("modoVisual")]
    public string ViewMode { get; set; } = "grade";

    /// <summary>nome | mais-usados | instalados</summary>
    [JsonPropertyName("ordenacao")]
    public string Sort { get; set; } = "nome";

    /// <summary>
    /// Defaults to true, unlike the other flags, so a file without this key reads as enabled.
    /// </summary>
    [JsonPropertyName("mostrarDisponiveis")]
    public bool ShowAvailable { get; set; } = true;

    [JsonPropertyName("minimizarAoAbrir")]
    public bool MinimizeOnLaunch { get; set; }

    [JsonPropertyName("iniciarComSistema")]
    public bool StartWithSystem { get; set; }

    [JsonPropertyName("janela")]
    public WindowState? Window { get; set; }

    /// <summary>Id|versão dos disponíveis já vistos.</summary>
    [JsonPropertyName("softwaresConhecidos")]
    public List<string> KnownSoftware { get; set; } = new();

    /// <summary>Mostrar a janela de acompanhamento do instalador.</summary>
    [JsonPropertyName("mostrarJanelaInstalador")]
    public bool ShowInstallerWindow { get; set; }
}

public sealed class UsageInfo
{
    [JsonPropertyName("vezes")]
    public int Count { get; set; }

    /// <summary>
    /// Nullable, so it stays null when the key is absent or null in the file.
    /// </summary>
    [JsonPropertyName("ultimo")]
    public DateTime? LastUsed { get; set; }
}

public sealed class CustomApp
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("nome")]
    public string Name { get; set; } = "";

    [JsonPropertyName("caminho")]
    public string Path { get; set; } = "";

    /// <summary>
    /// Optional, unlike the other fields, which default to empty strings.
    /// </summary>
    [JsonPropertyName("argumentos")]
    public string? Arguments { get; set; }
}

/// <summary>Posição, tamanho e estado da janela.</summary>
public sealed class WindowState
{
    /// <summary>
    /// Size is kept as double, while the position X and Y below are whole numbers.
    /// </summary>
    [JsonPropertyName("largura")]
    public double Width { get; set; }

    [JsonPropertyName("altura")]
    public double Height { get; set; }

    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("maximizada")]
    public bool Maximized { get; set; }
}
