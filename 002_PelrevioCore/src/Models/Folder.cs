/*
 * Stores one folder as a Realm object keyed by Id. It holds the folder's client, name, type and
 * vault flag, plus its parent's id and name. Parent_Id is nullable, so a folder may have no
 * parent.
 */
using Realms;
using PropertyChanged;
using System;
using System.Text.Json.Serialization;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class Folder :
    RealmObject
{

    [PrimaryKey, DoNotNotify]
    [Realms.Preserve]
    public long Id { get; set; }


    [DoNotNotify]
    [Realms.Preserve]
    public long? Parent_Id { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public long Client_Id { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public string Name { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public string Client_Name { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public bool IsVault { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public string ParentFolderName { get; set; }
    [DoNotNotify]
    [Realms.Preserve]
    public string Type { get; set; }

}
