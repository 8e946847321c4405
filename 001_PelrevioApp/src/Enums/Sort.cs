/*
 * Names two sort choices, Folder and Credential, as enum values.
 */
namespace Pelrevio.App.Enums;

public enum Sort
{
    Folder,
    Credential
}
