namespace Pelrevio.App.Controls;

/// <summary>
/// A Picker with the name of the drop-down arrow image shown beside it.
/// </summary>
public class PasswordPicker : Picker
{
    public static readonly BindableProperty ImageProperty =
        BindableProperty.Create(nameof(Image), typeof(string), typeof(PasswordPicker), string.Empty);

    public string Image
    {
        get => (string)GetValue(ImageProperty);
        set => SetValue(ImageProperty, value);
    }
}
