/*
 * Stores one credential type in Realm as a name keyed by its Id.
 */
using Realms;
using PropertyChanged;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class CredentialType :
    RealmObject
{
    [PrimaryKey, DoNotNotify]
    [Realms.Preserve]
    public long Id { get; set; }

    [DoNotNotify]
    [Realms.Preserve]
    public string Name { get; set; }
}
