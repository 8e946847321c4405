/*
 * Values run 0 to 2; None is zero, so unset fields default to it.
 */
namespace Pelrevio.Core.Models
{
    public enum ADSyncFlag
    {
        None = 0,
        ReportMismatch = 1,
        UpdateAD = 2,
    }
}
