/*
 * Holds a success flag, a message and a folder id for a folder reply.
 */
namespace Pelrevio.Core.Models.ApiV2;

public class APIV2FolderReturn
{
	public bool Success { get; set; }
	public string Message { get; set; }
	public long FolderId { get; set; }

}
