/*
 * Password actions with implicit values from 0 (ViewPassword) to 3 (AddPassword), so reordering
 * them changes their values.
 */
namespace Pelrevio.Core.Enums;

public enum UserActionType
{
    ViewPassword,
    EditPassword,
    DeletePassword,
    AddPassword
}
