using System;
using Realms;

namespace Pelrevio.Core.Models;

[Preserve(AllMembers = true)]
public class SearchHistoryDetail : RealmObject
{
    [PrimaryKey]
    public Guid Id { get; set; }
    /// <summary>
    /// Realm stores the enum as this int, so reordering ObjectType changes what stored rows mean.
    /// </summary>
    public int TypeInt { get; set; }
    public long ObjectId { get; set; }
    public DateTimeOffset SearchDetailDate { get; set; }
    public enum ObjectType
    {
        Credential,
        Client,
        APIDocument
    }
    [Ignored]
    public ObjectType Type
    {
        get => (ObjectType)TypeInt;
        set => TypeInt = (int)value;
    }

    /// <summary>
    /// Looks up ObjectId on the default Realm. The result is null if the object no longer exists,
    /// and an unknown TypeInt throws.
    /// </summary>
    [Ignored]
    public ISearchable Object => Type switch
    {
        ObjectType.Credential => Realm.GetInstance().Find<Credential>(ObjectId),
        ObjectType.Client => Realm.GetInstance().Find<Client>(ObjectId),
        ObjectType.APIDocument => Realm.GetInstance().Find<APIDocument>(ObjectId),
        _ => throw new InvalidOperationException("Unknown object type")
    };
}
