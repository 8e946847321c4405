/*
 * Server regions: five country codes (0 to 4), eleven staging entries Stage2 to Stage12 (5 to 15)
 * and Local (16).
 */
namespace Pelrevio.Core.Enums;

public enum Region
{
    AU = 0,
    CA = 1,
    DE = 2,
    UK = 3,
    US = 4,
    Stage2 = 5,
    Stage3 = 6,
    Stage4 = 7,
    Stage5 = 8,
    Stage6 = 9,
    Stage7 = 10,
    Stage8 = 11,
    Stage9 = 12,
    Stage10 = 13,
    Stage11 = 14,
    Stage12 = 15,
    Local = 16
}
