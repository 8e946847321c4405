/*
 * Realm-stored record of an action on an item, identified by ItemId plus ItemType, with its time.
 */
using System;
using Realms;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class UserAction :RealmObject
{
    [PrimaryKey]
    public Guid Id { get; set; }
    public long ItemId { get; set; }
    public string ItemType { get; set; }
    public string Action { get; set; }
    public DateTimeOffset ActionDate { get; set; }
}
