/*
 * Shows a control's context menu below an anchor, right edges aligned, and puts its placement back
 * to pointer mode once it closes.
 */
using Avalonia;
using Avalonia.Controls;

namespace GaldeLio.Views;

internal static class MenuPlacement
{
    public static void OpenBelow(Control owner, Control anchor)
    {
        var menu = owner.ContextMenu;
        if (menu is null) return;
        menu.PlacementTarget = anchor;
        menu.Placement = PlacementMode.BottomEdgeAlignedRight;
        void OnMenuPropertyChanged(object? s, AvaloniaPropertyChangedEventArgs e)
        {
            // Only IsOpen turning false passes here; the handler then detaches itself and clears
            // the anchor.
            if (e.Property.Name != "IsOpen" || e.NewValue is not bool open || open) return;
            menu.PropertyChanged -= OnMenuPropertyChanged;
            menu.PlacementTarget = null;
            menu.Placement = PlacementMode.Pointer;
        }
        menu.PropertyChanged += OnMenuPropertyChanged;
        menu.Open(owner);
    }
}
