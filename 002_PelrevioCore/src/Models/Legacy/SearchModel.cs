/*
 * Holds a search hit's id, name and object type as a plain class.
 */
using Realms;

namespace Pelrevio.Core.Models.Legacy;
public class SearchModel
{
	public long Id { get; set; }
	public string Name { get; set; }
	public string ObjectType { get; set; }
}
