using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GaldeLio.Views;

public partial class AppRow : UserControl
{
    public AppRow()
    {
        InitializeComponent();
    }

    // Abre o menu PRESO ao botão (não ao cursor): o botão é o PlacementTarget.
    // Evento clique esquerdo = confiável com mouse e toque, sem disputa de foco/hover.
    private void More_Click(object? sender, RoutedEventArgs e)
    {
        // Marks the click handled so it does not bubble to the enclosing card button and trigger
        // its primary command.
        e.Handled = true; // não deixa o clique virar "abrir" o card
        // Anchors the menu to MoreButton instead of the pointer.
        MenuPlacement.OpenBelow(this, MoreButton);
    }
}
