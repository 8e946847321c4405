/*
 * A SearchBar subclass whose empty constructor adds no behaviour of its own.
 */
namespace Pelrevio.App.Controls;

public class AutofillSearchBar : SearchBar
{
    public AutofillSearchBar()
    {
    }
}
