/*
 * Holds the folders list that sits under APIV2FolderList.data.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class Data
{
	public IList<Folder> folders { get; set; }
}
