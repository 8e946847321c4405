/*
 * Holds a permission list in data, along with a count and a success flag.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2PermissionList
{
	public IList<Permission> data { get; set; }
	public int count { get; set; }
	public bool success { get; set; }
}
