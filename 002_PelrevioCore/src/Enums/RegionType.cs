/*
 * Groups environments as Production, Staging or Local, with Production as the zero default.
 */
namespace Pelrevio.Core.Enums;

public enum RegionType
{
    Production = 0,
    Staging = 1,
    Local = 2
}
