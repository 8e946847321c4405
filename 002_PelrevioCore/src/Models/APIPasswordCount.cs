/*
 * Password count; APIPasswordCountReturn exposes it through a public field, results, not a
 * property.
 */
namespace Pelrevio.Core.Models;

public class APIPasswordCount
{
	#region Properties
	public int password_count { get; set; }


	#endregion Properties
}

public class APIPasswordCountReturn : APIBase
{
	#region Properties
	public APIPasswordCount results;


	#endregion Properties
}
