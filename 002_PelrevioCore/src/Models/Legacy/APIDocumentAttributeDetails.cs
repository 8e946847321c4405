/*
 * Realm object with an id, a type and a getter-only Detail list, which Realm manages as a to-many
 * relationship.
 */
using Realms;

namespace Pelrevio.Core.Models.Legacy;

[Realms.PreserveAttribute(AllMembers = true)]
public class APIDocumentAttributeDetails : RealmObject
{
	public long Id { get; set; }

	public IList<DocumentDetails> Detail { get; }

	public string Type { get; set; }
}
