/*
 * API key responses. APIRequest holds keys by name together with one EncryptedPassphrase for the
 * whole reply, and SyncEncryptedPassphrase copies that value onto every APIKeys entry.
 * APIOrgRequest carries a single APIKeys instead.
 */
using System.Collections.Generic;


namespace Pelrevio.Core.Models;

public class APIRequest : APIBase
{
    #region Properties

    public Dictionary<string, APIKeys> Results { get; set; }

    public List<APIError> Errors { get; set; }

    public string EncryptedPassphrase { get; set; }

    /// <summary>
    /// Overwrites each entry's own value, even with null; throws if Results is null and does
    /// nothing if it is empty.
    /// </summary>
    public void SyncEncryptedPassphrase()
    {
        foreach (var item in Results.Values)
        {
            item.EncryptedPassphrase = EncryptedPassphrase;
        }
    }

    #endregion Properties
}

public class APIOrgRequest : APIBase
{
    #region Properties

    public APIKeys Results { get; set; }

    public List<APIError> Errors { get; set; }

    #endregion Properties
}

public class APIKeys : APIBase
{
    #region Properties

    public string Key { get; set; }

    public string Secret { get; set; }

    public string Client_Name { get; set; }

    public long Client_Id { get; set; }

    public string EncryptedPassphrase { get; set; }

    public string Passphrase { get; set; }

    #endregion Properties
}
