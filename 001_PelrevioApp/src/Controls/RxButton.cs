/*
 * Adds two bindable text-alignment properties to Button, each defaulting to Center, and keeps only
 * their values here.
 */
namespace Pelrevio.App.Controls;

/// <summary>
/// A Button whose text can be aligned; RxButtonHandler applies the alignment on Android.
/// </summary>
public class RxButton : Button
{
    public static readonly BindableProperty HorizontalTextAlignmentProperty =
        BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(RxButton), TextAlignment.Center);

    public static readonly BindableProperty VerticalTextAlignmentProperty =
        BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(RxButton), TextAlignment.Center);

    /// <summary>
    /// The property goes through GetValue and SetValue, so a binding or style sets the same value a
    /// direct assignment does.
    /// </summary>
    public TextAlignment HorizontalTextAlignment
    {
        get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty);
        set => SetValue(HorizontalTextAlignmentProperty, value);
    }

    /// <summary>
    /// Works like HorizontalTextAlignment, for the vertical axis.
    /// </summary>
    public TextAlignment VerticalTextAlignment
    {
        get => (TextAlignment)GetValue(VerticalTextAlignmentProperty);
        set => SetValue(VerticalTextAlignmentProperty, value);
    }
}
