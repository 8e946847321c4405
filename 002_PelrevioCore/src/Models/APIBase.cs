/*
 * Base for the response models here, holding status, error, limit, ray and sync fields.
 */
namespace Pelrevio.Core.Models;

public abstract class APIBase
{
    public bool Status { get; set; }
    public string Error { get; set; }
    public decimal Limit { get; set; }
    public string Ray { get; set; }
    public bool? Two_Way_Sync { get; set; }
}
