/*
 * User record from the API with token, identifiers, expiry and rate-limit fields, plus the
 * inherited base response fields.
 */
namespace Pelrevio.Core.Models;

public class APIUser : APIBase
{
    public string? User_id {get;set;}
    public string Token {get;set;}
    public string? Organization_id {get;set;}
    public string Expiry {get;set;}
    /// <summary>
    /// Ratelimited and Ratelimit_expiry are plain strings and flags, not parsed here.
    /// </summary>
    public bool Ratelimited { get; set; }
    public string Ratelimit_expiry { get; set; }
    public string Client_id { get; set; }
    public long? Application_id { get; set; }
}
