/*
 * Legacy contract with a single method that hides the keyboard.
 */
namespace Pelrevio.Core.Abstractions.Legacy;

public interface IKeyboardHelper
{
    void HideKeyboard();
}
