namespace Pelrevio.Core.Models.Response;

/// <summary>
/// The refresh endpoint's reply: the new access token and when it expires.
/// </summary>
public class IdentityTokenResponse
{
    public string AccessToken { get; set; }
    public string ExpirationTime { get; set; }
}
