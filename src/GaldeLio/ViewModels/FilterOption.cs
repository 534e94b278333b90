namespace GaldeLio.ViewModels;

/// <summary>Um chip de filtro da biblioteca, com a contagem de softwares.</summary>
public sealed class FilterOption : ViewModelBase
{
    private int _count;

    public FilterOption(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    public int Count
    {
        get => _count;
        set { if (Set(ref _count, value)) Raise(nameof(Text)); }
    }

    /// <summary>Texto do chip: rótulo e contagem.</summary>
    public string Text => $"{Label}  {_count}";
}
