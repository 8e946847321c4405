/*
 * Maps string keys to Credential objects under Results.
 */
namespace Pelrevio.Core.Models;

public class APIPasswordList
{
    #region Properties

    public Dictionary<string, Credential> Results { get; set; }

    #endregion Properties
}
