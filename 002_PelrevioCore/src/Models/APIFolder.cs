/*
 * Folder responses: APIFolder maps numeric ids to Folder objects, while ApiFolderReturn carries a
 * message, an optional error list and a results object holding one Id.
 */
namespace Pelrevio.Core.Models;

public class APIFolder : APIBase
{
    #region Properties

    public Dictionary<long, Folder> Results { get; set; }

    #endregion Properties
}

public class ApiFolderReturn : APIBase
{
    #region Properties
    public string message { get; set; }

    public List<APIPasswordError>? Errors { get; set; }

    public APIFolderResults results { get; set; }

    #endregion Properties
}

public class APIFolderResults
{
    #region Properties

    public long Id { get; set; }

    #endregion Properties
}
