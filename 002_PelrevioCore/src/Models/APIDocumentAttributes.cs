/*
 * Holds a document's details as a free-form map from name to value.
 */
namespace Pelrevio.Core.Models;

public class APIDocumentAttributes
{
    #region Properties

    public Dictionary<string, object> Details { get; set; }

    #endregion
}
