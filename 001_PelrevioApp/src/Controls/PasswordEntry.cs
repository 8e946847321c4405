namespace Pelrevio.App.Controls;

/// <summary>
/// The form entry that the platform styles (Android.xaml, iOS.xaml) target.
/// </summary>
public class PasswordEntry : Entry
{
}
