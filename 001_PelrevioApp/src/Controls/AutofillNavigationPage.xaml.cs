/*
 * A navigation page that only passes its root page to the NavigationPage constructor.
 */
namespace Pelrevio.App.Controls;

public class AutofillNavigationPage : NavigationPage
{
    public AutofillNavigationPage(Page root)
        : base(root)
    {
    }
}
