/*
 * Carries the reply to an SSO login URL request, mapped from the JSON keys success and ssoUrl.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APISSOLoginURL
{
	[System.Text.Json.Serialization.JsonPropertyName("success")]
	public bool success { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("ssoUrl")]
	public string ssoUrl { get; set; }
}
