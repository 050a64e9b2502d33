/*
 * A templated status dot that turns its Tone value into pseudo-classes so styles can pick its
 * look; they are refreshed whenever Tone changes and again once the template is applied.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace ForeverPresence.App.Controls;

public class StatusDot : TemplatedControl
{
    /// <summary>
    /// Defaults to Off, which sets none of the pseudo-classes.
    /// </summary>
    public static readonly StyledProperty<DotTone> ToneProperty =
        AvaloniaProperty.Register<StatusDot, DotTone>(nameof(Tone), DotTone.Off);

    public DotTone Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ToneProperty)
            Apply();
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        Apply();
    }

    private void Apply()
    {
        var t = Tone;
        PseudoClasses.Set(":succeeded", t == DotTone.Ok);
        PseudoClasses.Set(":failed", t == DotTone.Bad);
        // Live sets both :running and :live, so styles written for either one match it.
        PseudoClasses.Set(":running", t == DotTone.Live);
        PseudoClasses.Set(":queued", t == DotTone.Warn);
        PseudoClasses.Set(":live", t == DotTone.Live);
    }
}
