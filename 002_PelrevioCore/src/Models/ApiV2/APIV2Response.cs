/*
 * Generic paged list reply that maps success, page, count, limit and data to lowercase JSON keys;
 * page is a string and data is a List of T.
 */
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models.ApiV2;

public class APIV2Response<T>
{
	[JsonPropertyName("success")]
	public bool success { get; set; }

	[JsonPropertyName("page")]
	public string page { get; set; }

	[JsonPropertyName("count")]
	public int count { get; set; }

	[JsonPropertyName("limit")]
	public int limit { get; set; }

	[JsonPropertyName("data")]
	public List<T> data { get; set; }
}
