using System.Text.Json.Serialization;

namespace GaldeLio.Core.Models;

/// <summary>Catálogo de softwares (catalogo.json), atualizado remotamente pela automação.</summary>
public sealed class Catalog
{
    [JsonPropertyName("versao")]
    public int Version { get; set; } = 1;

    /// <summary>Endereço do portal de downloads.</summary>
    [JsonPropertyName("portal")]
    public string Portal { get; set; } = "https://portal.example/download/";

    [JsonPropertyName("softwares")]
    public List<CatalogEntry> Softwares { get; set; } = new();
}

public sealed class CatalogEntry
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("nome")]
    public string Name { get; set; } = "";

    /// <summary>Sigla visível quando não há ícone do aplicativo.</summary>
    [JsonPropertyName("sigla")]
    public string? Monogram { get; set; }

    [JsonPropertyName("categoria")]
    public string Category { get; set; } = "Software";

    [JsonPropertyName("cor")]
    public string Color { get; set; } = "#3B82F6";

    [JsonPropertyName("descricao")]
    public string Description { get; set; } = "";

    [JsonPropertyName("palavras")]
    public List<string> Keywords { get; set; } = new();

    [JsonPropertyName("windows")]
    public PlatformRule? Windows { get; set; }

    [JsonPropertyName("mac")]
    public PlatformRule? Mac { get; set; }

    [JsonPropertyName("linux")]
    public PlatformRule? Linux { get; set; }

    /// <summary>Link direto de download (campo opcional do catálogo).</summary>
    [JsonPropertyName("download")]
    public string? DownloadUrl { get; set; }

    /// <summary>Ícone remoto do portal.</summary>
    [JsonPropertyName("icone")]
    public string? IconUrl { get; set; }

    /// <summary>
    /// Ícone do catálogo (emoji, <c>emoji:X</c>, <c>svg:caminho</c>, <c>sigla:TX</c> ou caminho/URL de imagem).
    /// </summary>
    [JsonPropertyName("glifo")]
    public string? Glyph { get; set; }

    /// <summary>Ícone do aplicativo em SVG.</summary>
    [JsonPropertyName("iconeSvg")]
    public string? SvgIcon { get; set; }

    /// <summary>Verificador de versão dedicado por SO.</summary>
    [JsonPropertyName("versaoUrl")]
    public PlatformUrls? VersionUrl { get; set; }

    /// <summary>Instalador remoto do software, por SO (opcional).</summary>
    [JsonPropertyName("instalar")]
    public PlatformUrls? InstallUrl { get; set; }

    /// <summary>Instalador que precisa de administrador: eleva ao executar.</summary>
    [JsonPropertyName("elevar")]
    public bool Elevate { get; set; }

    /// <summary>Veio da varredura do app (Adicionar manualmente).</summary>
    [JsonPropertyName("descoberto")]
    public bool Discovered { get; set; }

    /// <summary>Versão publicada no JSON do portal.</summary>
    [JsonPropertyName("versaoPortal")]
    public string? PortalVersion { get; set; }

    /// <summary>Link do instalador na plataforma atual, quando o catálogo traz um.</summary>
    [JsonIgnore]
    public string? CurrentInstallUrl => InstallUrl is null ? null
        : OperatingSystem.IsWindows() ? InstallUrl.Windows
        : OperatingSystem.IsMacOS() ? InstallUrl.Mac
        : InstallUrl.Linux;

    /// <summary>
    /// Onde procurar a versão publicada: o verificador dedicado da plataforma atual e, em
    /// seguida, o versao.txt na mesma pasta do instalador.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> VersionCandidates
    {
        get
        {
            // The dedicated version checker is yielded first, so callers trying candidates in
            // order prefer it.
            if (!string.IsNullOrWhiteSpace(CurrentVersionUrl)) yield return CurrentVersionUrl!;
            var installer = CurrentInstallUrl;
            if (!string.IsNullOrWhiteSpace(installer))
            {
                var slash = installer.LastIndexOf('/');
                if (slash > 8) // depois do "https://" (a barra DA URL do servidor não conta)
                {
                    var candidate = installer[..(slash + 1)] + "versao.txt";
                    // Skipped when it equals the dedicated URL, so the same address is not tried
                    // twice.
                    if (candidate != CurrentVersionUrl) yield return candidate;
                }
            }
        }
    }

    /// <summary>Só mostra este card com o software instalado.</summary>
    [JsonPropertyName("somenteInstalado")]
    public bool OnlyWhenInstalled { get; set; }

    [JsonIgnore]
    public PlatformRule? CurrentRule =>
        OperatingSystem.IsWindows() ? Windows :
        OperatingSystem.IsMacOS() ? Mac : Linux;

    /// <summary>URL do verificador de versão da plataforma atual.</summary>
    [JsonIgnore]
    public string? CurrentVersionUrl =>
        VersionUrl is null ? null
        : OperatingSystem.IsWindows() ? VersionUrl.Windows
        : OperatingSystem.IsMacOS() ? VersionUrl.Mac
        : VersionUrl.Linux;
}

/// <summary>Valor por SO (schema da automação).</summary>
public sealed class PlatformUrls
{
    [JsonPropertyName("windows")]
    public string? Windows { get; set; }

    [JsonPropertyName("mac")]
    public string? Mac { get; set; }

    [JsonPropertyName("linux")]
    public string? Linux { get; set; }
}

/// <summary>Regra de detecção e inicialização por plataforma.</summary>
public sealed class PlatformRule
{
    /// <summary>Executáveis que indicam que o software está instalado.</summary>
    [JsonPropertyName("executaveis")]
    public List<string> Executables { get; set; } = new();

    /// <summary>Nomes de bundles .app (macOS).</summary>
    [JsonPropertyName("apps")]
    public List<string> Bundles { get; set; } = new();

    /// <summary>Pastas que indicam a instalação.</summary>
    [JsonPropertyName("pastas")]
    public List<string> Folders { get; set; } = new();
}
