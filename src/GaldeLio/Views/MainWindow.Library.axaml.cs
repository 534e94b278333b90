/*
 * Library view of the main window. Each app item is built as both a card and a row, and their
 * visibility follows the owner's grid or list flag, so switching view mode only toggles
 * visibility. The grid panel takes its minimum item width and spacing from bindings. Adding a
 * custom app opens a single-file picker, filtered and started per operating system, and hands the
 * chosen local path to the view model's AddCustomApp. Picker failures are logged and shown as a
 * toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using GaldeLio.Controls;
using GaldeLio.Core.Services;
using GaldeLio.ViewModels;

namespace GaldeLio.Views;

public partial class MainWindow : Window
{
    // Item de app: cartão no modo grade, linha no modo lista.
    private static readonly IDataTemplate AppItemTemplate = new FuncDataTemplate<AppItemViewModel>((_, _) => new Panel
    {
        Children =
        {
            new AppCard { [!Visual.IsVisibleProperty] = new Binding("Owner.IsGridView") },
            new AppRow { [!Visual.IsVisibleProperty] = new Binding("Owner.IsListView") }
        }
    });

    // Painel da grade de apps: largura mínima e espaçamento vêm do contexto.
    private static readonly ITemplate<Panel?> AppGridPanelTemplate = new FuncTemplate<Panel?>(() => new AdaptiveGrid
    {
        [!AdaptiveGrid.MinItemWidthProperty] = new Binding("ItemMinWidth"),
        [!AdaptiveGrid.ColumnSpacingProperty] = new Binding("ItemSpacing"),
        [!AdaptiveGrid.RowSpacingProperty] = new Binding("ItemSpacing")
    });

    private static StackPanel CreateHorizontalPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal
    };

    private static TextBlock CreateTextItem() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Text")
    };

    /// <summary>
    /// This is an async void event handler, so an exception escaping it would reach no caller; that
    /// is why the whole body sits inside the try.
    /// </summary>
    private async void OnAddCustomClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var types = new List<FilePickerFileType>();
            // The first filter depends on the operating system: executables and shortcuts on
            // Windows, app bundles on macOS, and desktop entries, AppImages, scripts and a
            // catch-all pattern elsewhere.
            if (OperatingSystem.IsWindows())
            {
                types.Add(new FilePickerFileType("Programas")
                {
                    Patterns = new[] { "*.exe", "*.lnk", "*.bat", "*.cmd", "*.url" }
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                types.Add(new FilePickerFileType("Aplicativos")
                {
                    Patterns = new[] { "*.app" },
                    AppleUniformTypeIdentifiers = new[] { "com.apple.application-bundle" }
                });
            }
            else
            {
                types.Add(new FilePickerFileType("Programas e atalhos")
                {
                    Patterns = new[] { "*.desktop", "*.AppImage", "*.sh", "*" }
                });
            }
            // The generic All filter is always added after the platform filter, as a fallback for
            // any file.
            types.Add(FilePickerFileTypes.All);

            // The start folder is /Applications on macOS and Program Files on Windows; elsewhere
            // null leaves the picker's own default.
            var start = OperatingSystem.IsMacOS()
                ? await StorageProvider.TryGetFolderFromPathAsync("/Applications")
                : OperatingSystem.IsWindows()
                    ? await StorageProvider.TryGetFolderFromPathAsync(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles))
                    : null;
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Escolha o programa para adicionar ao GaldeLio",
                AllowMultiple = false,
                FileTypeFilter = types,
                SuggestedStartLocation = start
            });
            // Only the first file counts, and a cancelled picker or an item with no local path
            // yields null, so nothing is added.
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path)) _vm?.AddCustomApp(path);
        }
        catch (System.Exception ex)
        {
            Log.Error("Falha ao escolher o programa", ex);
            _vm?.Toast("Não foi possível abrir a seleção de arquivos.", true);
        }
    }
}
