using Avalonia.Headless.XUnit;
using GaldeLio.Core.Services;
using GaldeLio.ViewModels;
using Xunit;

namespace GaldeLio.Tests;

public class MainWindowViewModelTests
{
    /// <summary>
    /// Polls every 50 ms until the condition holds or the time runs out. It then asserts once more,
    /// so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < until)
        {
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    /// <summary>Prisma e Studio instalados por atalhos .desktop; Fiscal só no catálogo.</summary>
    private static void InstallPrograms(TempHome t)
    {
        // XDG_DATA_HOME points at home/.local/share, so these entries are found as installed.
        // Their X-EvvoTro-Id values are the ids the tests look for in Installed.
        foreach (var (id, name) in new[] { ("prisma", "EvvoTro Prisma"), ("studio", "EvvoTro Studio") })
        {
            var program = t.File($"home/.local/share/evvotro/{id}/{id}", "#!/bin/sh\nsleep 1\n", executable: true);
            t.File($"home/.local/share/applications/evvotro-{id}.desktop",
                $"[Desktop Entry]\nType=Application\nName={name}\nExec={program}\nX-EvvoTro-Id={id}\nX-EvvoTro-Version=1.0\n");
        }
    }

    /// <summary>
    /// Every test disposes the returned view model at the end.
    /// </summary>
    private static async Task<MainWindowViewModel> Start()
    {
        var vm = new MainWindowViewModel();
        vm.Initialize();
        // A primeira leitura do portal registra os softwares conhecidos; depois dela a lista fica parada.
        await Until(() => !vm.IsBusy && vm.Settings.KnownSoftware.Count > 0, 90);
        return vm;
    }

    private static string[] Names(IEnumerable<AppItemViewModel> items) => items.Select(i => i.Id).ToArray();

    [AvaloniaFact]
    public async Task Search_and_category_chip_narrow_the_sections()
    {
        using var t = new TempHome();
        InstallPrograms(t);
        var vm = await Start();
        Assert.Equal(new[] { "prisma", "studio" }, Names(vm.Installed));
        Assert.Equal(new[] { "fiscal" }, Names(vm.Available));
        Assert.Equal(2, vm.Filters.Single(f => f.Key == "todos").Count);

        // Neither program name contains this text, so the search also matches other fields of the
        // item.
        vm.SearchText = "Layouts, etiquetas";
        Assert.Equal(new[] { "studio" }, Names(vm.Installed));
        Assert.Empty(vm.Available);

        // The search is cleared first so that only the category chip narrows the sections.
        vm.ClearSearchCommand.Execute(null);
        vm.SelectedFilter = vm.Filters.Single(f => f.Key == "cat:Gestão");
        Assert.Equal(new[] { "prisma" }, Names(vm.Installed));
        Assert.Equal(new[] { "fiscal" }, Names(vm.Available));
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Sort_by_use_puts_the_most_used_first()
    {
        using var t = new TempHome();
        InstallPrograms(t);
        // Written before Start so the counts are loaded. Studio has 5 uses and prisma 1, but the
        // default order still puts prisma first.
        File.WriteAllText(AppPaths.SettingsFile, """{ "usos": { "prisma": { "vezes": 1 }, "studio": { "vezes": 5 } } }""");
        var vm = await Start();
        Assert.Equal(new[] { "prisma", "studio" }, Names(vm.Installed));

        // Index 1 is the use order. It is saved as "uso", which a fresh SettingsStore reads back.
        vm.SortIndex = 1;

        Assert.Equal(new[] { "studio", "prisma" }, Names(vm.Installed));
        Assert.Equal("uso", new SettingsStore().Load().Sort);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Favorite_moves_to_favorites_and_hide_restore_round_trip()
    {
        using var t = new TempHome();
        InstallPrograms(t);
        var vm = await Start();
        var studio = vm.Installed.Single(i => i.Id == "studio");

        // A favorite leaves Installed for Favorites, and the "favoritos" chip counts it.
        studio.ToggleFavoriteCommand.Execute(null);
        Assert.Equal(new[] { "studio" }, Names(vm.Favorites));
        Assert.Equal(new[] { "prisma" }, Names(vm.Installed));
        Assert.Equal(1, vm.Filters.Single(f => f.Key == "favoritos").Count);

        // Hiding the only remaining installed item empties the section and turns on HasHidden.
        vm.Installed.Single().HideCommand.Execute(null);
        Assert.Empty(vm.Installed);
        Assert.True(vm.HasHidden);

        vm.RestoreHiddenCommand.Execute(null);
        Assert.Equal(new[] { "prisma" }, Names(vm.Installed));
        Assert.False(vm.HasHidden);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Custom_program_is_added_and_removed()
    {
        using var t = new TempHome();
        var vm = await Start();
        // "relatorios_mensais.sh" becomes "Relatorios Mensais": the extension is dropped, the
        // underscore becomes a space and each word is capitalized.
        var script = t.File("progs/relatorios_mensais.sh", "#!/bin/sh\n", executable: true);

        // Adding finishes in the background, hence the wait on Installed and IsBusy.
        vm.AddCustomApp(script);
        await Until(() => vm.Installed.Any(i => i.IsCustom) && !vm.IsBusy);
        var item = vm.Installed.Single(i => i.IsCustom);
        Assert.Equal("Relatorios Mensais", item.Name);
        Assert.Equal("Adicionado por você", item.Category);

        item.RemoveCustomCommand.Execute(null);
        await Until(() => !vm.Installed.Any(i => i.IsCustom));
        // The removal is persisted: a fresh store has no custom apps left.
        Assert.Empty(new SettingsStore().Load().CustomApps);
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task Install_queue_checks_the_installed_program_and_fails_on_error_line()
    {
        using var t = new TempHome();
        using var server = new LocalServer();
        // The cached catalog is written before Start. Its "portal" is the local server, and each
        // "instalar" path is relative to it.
        File.WriteAllText(AppPaths.CatalogCacheFile, $$"""
            { "portal": "{{server.Base}}download/", "softwares": [
              { "id": "agenda", "nome": "EvvoTro Agenda", "instalar": { "linux": "agenda/instalar.sh" } },
              { "id": "quebrado", "nome": "EvvoTro Quebrado", "instalar": { "linux": "quebrado/instalar.sh" } } ] }
            """);
        // The installer writes a program and a .desktop entry with version 2.1. The test reads
        // that version back from Installed.
        server.Files["/download/agenda/instalar.sh"] = ("text/plain", """
            #!/bin/bash
            echo "Instalando o EvvoTro Agenda"
            dir="$HOME/.local/share/evvotro/agenda"
            mkdir -p "$dir" "$HOME/.local/share/applications"
            printf '#!/bin/sh\nsleep 1\n' > "$dir/agenda" && chmod +x "$dir/agenda"
            printf '[Desktop Entry]\nType=Application\nName=EvvoTro Agenda\nExec=%s\nX-EvvoTro-Id=agenda\nX-EvvoTro-Version=2.1\n' "$dir/agenda" \
              > "$HOME/.local/share/applications/evvotro-agenda.desktop"
            """);
        // The script exits with 0 but prints an "[erro]" line, which must fail the job.
        server.Files["/download/quebrado/instalar.sh"] = ("text/plain", "#!/bin/bash\necho baixando\necho '[erro] Pacote corrompido'\n");
        var vm = await Start();

        var agenda = vm.Available.Single(i => i.Id == "agenda");
        var quebrado = vm.Available.Single(i => i.Id == "quebrado");
        agenda.PrimaryCommand.Execute(null);
        quebrado.PrimaryCommand.Execute(null);
        var ok = agenda.Job!;
        var failed = quebrado.Job!;
        // Jobs run one at a time: right after both are started, the second is still queued.
        Assert.Equal(JobState.Queued, failed.State);

        await Until(() => ok.IsDone && failed.IsDone, 60);
        Assert.Equal(JobState.Succeeded, ok.State);
        Assert.Contains("Instalando o EvvoTro Agenda", ok.LogText);
        var installed = vm.Installed.Single(i => i.Id == "agenda");
        Assert.Equal("2.1", installed.Version);
        Assert.Equal(JobState.Failed, failed.State);
        Assert.Equal("[erro] Pacote corrompido", failed.Message);
        // A failed install leaves the item in Available.
        Assert.Contains(vm.Available, i => i.Id == "quebrado");
        vm.Dispose();
    }
}
