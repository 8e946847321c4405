/*
 * Realm-stored permission record: a long primary key and a name.
 */
using Realms;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class Permission : RealmObject
{
    [PrimaryKey]
    public long Id { get; set; }

    public string Name { get; set; }
}
