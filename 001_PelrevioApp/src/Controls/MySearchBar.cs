/*
 * Subclasses SearchBar without adding any members or behaviour.
 */
namespace Pelrevio.App.Controls;

public class MySearchBar : SearchBar
{
}
