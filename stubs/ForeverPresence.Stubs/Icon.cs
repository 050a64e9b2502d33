// Stand-in for Projektanker.Icons.Avalonia's Icon: the icon font cannot be had here, so an icon is a
// blank square of its font size, which keeps layouts in shape.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

public class Icon : TemplatedControl
{
    public static readonly StyledProperty<string?> ValueProperty = AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    /// <summary>The icon's name, such as "fa-solid fa-gear".</summary>
    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);
}
