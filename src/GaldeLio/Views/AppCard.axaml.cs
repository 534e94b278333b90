using Avalonia.Controls;
using Avalonia.Interactivity;

namespace GaldeLio.Views;

public partial class AppCard : UserControl
{
    public AppCard()
    {
        InitializeComponent();
    }

    // Abre o menu de contexto ancorado no botão.
    private void More_Click(object? sender, RoutedEventArgs e)
    {
        // Marks the click handled so it stops bubbling to the card button and its handlers.
        e.Handled = true;
        MenuPlacement.OpenBelow(this, MoreButton);
    }
}
