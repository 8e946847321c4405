/*
 * One error entry: a numeric code paired with its text.
 */
namespace Pelrevio.Core.Models;

public class APIErrorDetail
{
	#region Properties

	public int Code { get; set; }

	public string Error_Text { get; set; }

	#endregion Properties
}
