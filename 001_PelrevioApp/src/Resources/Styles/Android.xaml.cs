/*
 * Code-behind for a XAML resource dictionary whose markup is compiled at build time.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Pelrevio.App.Controls;

namespace Pelrevio.App.Resources.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Android : ResourceDictionary
{
    public Android()
    {
        // Without this call the dictionary holds none of the entries defined in its XAML.
        InitializeComponent();
    }
}
