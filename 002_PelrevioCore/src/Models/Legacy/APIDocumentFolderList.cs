/*
 * Wraps a list of Folder objects in Results.
 */
namespace Pelrevio.Core.Models.Legacy;
public class APIDocumentFolderList
{
	public List<Folder> Results { get; set; }
}
