/*
 * Carries a revealed password and a success flag, mapped from the JSON keys password and success.
 */
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models.ApiV2;

public class APIV2PasswordView
{
	[JsonPropertyName("success")]
	public bool Success { get; set; }

	[JsonPropertyName("password")]
	public string Password { get; set; }
}
