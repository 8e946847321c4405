/*
 * Pairs a folder's numeric id with its name, both as public fields.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2Folder
{
	public long id;
	public string name;
}
