/*
 * Permission response whose Results maps numeric ids to string values.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

public class APIPermission : APIBase
{
	#region Properties

	public Dictionary<long, string> Results { get; set; }

	#endregion
}
