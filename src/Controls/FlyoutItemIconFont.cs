/*
 * A flyout item that also holds a font glyph string in the bindable IconGlyph, which is empty
 * until set.
 */
namespace RadioOnline.Controls;

public class FlyoutItemIconFont : FlyoutItem
{
    public static readonly BindableProperty IconGlyphProperty =
        BindableProperty.Create(nameof(IconGlyph), typeof(string), typeof(FlyoutItemIconFont), string.Empty);

    public string IconGlyph
    {
        get => (string)GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }
}
