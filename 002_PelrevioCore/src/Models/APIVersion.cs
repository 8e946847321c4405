/*
 * Version response whose Results holds the version string.
 */
namespace Pelrevio.Core.Models;

public class APIVersion : APIBase
{
	#region Properties

	public APIVersionDetails Results { get; set; }

	#endregion
}

public class APIVersionDetails
{
    #region Properties

    public string Version { get; set; }

	#endregion
}
