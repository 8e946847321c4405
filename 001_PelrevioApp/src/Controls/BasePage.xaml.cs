/*
 * A ContentPage subclass with an empty constructor and no members of its own.
 */
namespace Pelrevio.App.Controls;

public class BasePage : ContentPage
{
    public BasePage()
    {
    }
}
