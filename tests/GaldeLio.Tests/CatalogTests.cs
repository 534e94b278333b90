using GaldeLio.Core.Services;
using Xunit;

namespace GaldeLio.Tests;

public class CatalogTests
{
    private const string Page = """
        <html><body><h1>Downloads</h1>
        <a href="../">Voltar</a>
        <a href="prisma/"><b>EvvoTro Prisma</b> 18.28</a>
        <a href="https://portal.example/download/agenda/"><svg viewBox="0 0 24 24"><circle cx="12" cy="12" r="9"/></svg> EvvoTro   Agenda</a>
        <a href="windows/">Windows</a>
        <a href="manual.pdf">Manual</a>
        <a href="prisma/versao.txt">versão</a>
        <a href="https://outro.example/download/x/">Outro</a>
        </body></html>
        """;

    [Fact]
    public void Embedded_catalog_loads_with_absolute_urls()
    {
        using var t = new TempHome();
        var catalog = new CatalogService().LoadLocal();

        Assert.Equal(new[] { "prisma", "studio", "fiscal", "suporte" }, catalog.Softwares.Select(s => s.Id));
        Assert.Equal("https://portal.example/download/prisma/instalar-linux.sh", catalog.Softwares[0].CurrentInstallUrl);
        Assert.Equal("https://portal.example/download/prisma/versao.txt", catalog.Softwares[0].VersionCandidates.First());
    }

    [Fact]
    public void Cached_catalog_merges_over_embedded_and_empty_one_is_ignored()
    {
        using var t = new TempHome();
        File.WriteAllText(AppPaths.CatalogCacheFile, """
            { "softwares": [
                { "id": "PRISMA", "nome": "Prisma Novo", "instalar": { "linux": "/download/prisma/novo.sh" } },
                { "id": "nomina", "nome": "EvvoTro Nômina", },
                { "id": "", "nome": "sem id" } ] }
            """);
        var merged = new CatalogService().LoadLocal();
        Assert.Equal("Prisma Novo", merged.Softwares.Single(s => s.Id.Equals("prisma", StringComparison.OrdinalIgnoreCase)).Name);
        Assert.Equal("https://portal.example/download/prisma/novo.sh", merged.Softwares.Single(s => s.Id == "PRISMA").CurrentInstallUrl);
        Assert.Contains(merged.Softwares, s => s.Id == "nomina");
        Assert.Contains(merged.Softwares, s => s.Id == "studio");
        Assert.DoesNotContain(merged.Softwares, s => s.Name == "sem id");

        File.WriteAllText(AppPaths.CatalogCacheFile, """{ "softwares": [] }""");
        Assert.Equal(4, new CatalogService().LoadLocal().Softwares.Count);
    }

    [Fact]
    public void PortalDiscovery_reads_program_folders_and_merges_into_catalog()
    {
        using var t = new TempHome();
        var found = PortalDiscovery.Parse(Page, "https://portal.example/download/");

        Assert.Equal(new[] { "prisma", "agenda" }, found.Select(f => f.Id));
        Assert.Equal("EvvoTro Prisma", found[0].Name);
        Assert.Equal("18.28", found[0].PortalVersion);
        Assert.Equal("https://portal.example/download/prisma/", found[0].DownloadUrl);
        Assert.Equal("EvvoTro Agenda", found[1].Name);
        Assert.StartsWith("<svg", found[1].SvgIcon);
        Assert.All(found, f => Assert.True(f.Discovered));

        // O cache da página entra no catálogo: completa o que existe e acrescenta o que falta.
        PortalDiscovery.SaveCache(found);
        var catalog = new CatalogService().LoadLocal();
        Assert.Equal("18.28", catalog.Softwares.Single(s => s.Id == "prisma").PortalVersion);
        Assert.Equal("EvvoTro Agenda", catalog.Softwares.Single(s => s.Id == "agenda").Name);
    }

    [Fact]
    public void VersionUtil_cleans_and_compares_numerically()
    {
        Assert.Equal("1.4.2", VersionUtil.Clean("v1.4.2"));
        Assert.Equal("18.28", VersionUtil.Clean("Versão 18.28"));
        Assert.Equal("0.0.0", VersionUtil.Clean("0.0.0.0"));
        Assert.Equal("1.2.3.4", VersionUtil.Clean("1.2.3.4"));
        Assert.Null(VersionUtil.Clean("sem versão"));
        Assert.True(VersionUtil.Compare("1.10", "1.9") > 0);
        Assert.Equal(0, VersionUtil.Compare("2.0", "2.0.0"));
        Assert.True(VersionUtil.IsNewer("1.10", "1.9"));
        Assert.False(VersionUtil.IsNewer("2.0", null));
        Assert.False(VersionUtil.IsNewer("1.9", "1.10"));
    }
}
