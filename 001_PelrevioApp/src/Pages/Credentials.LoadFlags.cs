/*
 * Adds two private boolean flags to the Credentials page, each starting false.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Pelrevio.App.Pages;

public partial class Credentials : Controls.BasePage
{
    bool _didLoadData;
#pragma warning disable CS0414
    bool _didAnimate;
#pragma warning restore CS0414
}
