/*
 * Realm-stored key and value string pair, with the parameterless constructor that Realm needs.
 */
using Realms;

namespace Pelrevio.Core.Models.Legacy;

[Realms.PreserveAttribute(AllMembers = true)]

public class DocumentDetails : RealmObject
{
	public string Key { get; set; }

	public string Value { get; set; }

	public DocumentDetails() { }
}
