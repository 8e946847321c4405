/*
 * Carries a document's name and its list of tag strings.
 */
namespace Pelrevio.Core.Models;

public class APIDocumentDetails
{
    #region Properties

	public string name { get; set; }

	public List<string> tags { get; set; }

	#endregion
}
