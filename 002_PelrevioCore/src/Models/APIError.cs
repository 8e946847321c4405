/*
 * Error response: a top-level message plus a list of detailed errors.
 */
namespace Pelrevio.Core.Models;

public class APIError : APIBase
{
	#region Properties

	public string Message { get; set; }

	public List<APIErrorDetail> Errors { get; set; }

	#endregion Properties
}
