/*
 * Responses to password changes: a disable result carrying its own message, and a save result with
 * a message, an optional error list and the record Id. APIPasswordError pairs an error code with
 * its text.
 */
using System.Collections.Generic;

namespace Pelrevio.Core.Models;

public class APIDisablePasswordReturn : APIV2BaseResponse
{
    #region Properties
    public string pwdMessage { get; set; }

    #endregion Properties
}
   

public class APIPasswordReturn : APIBase
{
	#region Properties
	public string message { get; set; }

	public List<APIPasswordError>? Errors { get; set; }

	public APIPasswordReturnID results { get; set; }

	#endregion Properties
}
public class APIPasswordReturnID
{
	#region Properties
	public long Id { get; set; }

	#endregion Properties
}

public class APIPasswordError
{
	#region Properties
	public int code { get; set; }

	public string error_text { get; set; }

	#endregion Properties

}
