/*
 * Wraps the folder list one level deep, so folders are reached as data.folders.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2FolderList
{
	public Data data { get; set; }
}
