/*
 * Client kinds stored as a byte and numbered 1 to 6, so default(ClientType) is 0 and matches no
 * named value.
 */
namespace Pelrevio.Core.Enums;

public enum ClientType : byte
{
    Web = 1,
    Browser = 2,
    Desktop = 3,
    Mobile = 4,
    Cli = 5,
    DirectoryConnector = 6
}
