/*
 * Holds nine boolean action switches for a password list entry: edit, disable, link sharing, view,
 * flag, clear flags, copy password, copy username and set favourite, each mapped to its camelCase
 * JSON key.
 */
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models.ApiV2;

public class PasswordListActions
{
	[JsonPropertyName("edit")]
	public bool edit { get; set; }

	[JsonPropertyName("disable")]
	public bool disable { get; set; }

	[JsonPropertyName("linkShare")]
	public bool linkShare { get; set; }

	[JsonPropertyName("view")]
	public bool view { get; set; }

	[JsonPropertyName("flag")]
	public bool flag { get; set; }

	[JsonPropertyName("clearFlags")]
	public bool clearFlags { get; set; }

	[JsonPropertyName("copyPassword")]
	public bool copyPassword { get; set; }

	[JsonPropertyName("copyUsername")]
	public bool copyUsername { get; set; }

	[JsonPropertyName("setFavourite")]
	public bool setFavourite { get; set; }
}
