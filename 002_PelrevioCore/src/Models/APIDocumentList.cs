/*
 * Wraps the list of APIDocument objects returned under Results.
 */
namespace Pelrevio.Core.Models;

public class APIDocumentList
{
    #region Properties

    public List<APIDocument> Results { get; set; }

    #endregion Properties
}
