using Avalonia.Styling;

namespace GaldeLio.Controls;

/// <summary>Os estilos dos controles (Assets/Styles.axaml) montados por <see cref="Populate"/>.</summary>
public partial class ControlStyles : Styles
{
    public ControlStyles() => Populate(null!, this);
}
