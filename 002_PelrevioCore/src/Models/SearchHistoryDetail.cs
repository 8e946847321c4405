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
    public Models.ObjectType Type
    {
        get => (Models.ObjectType)TypeInt;
        set => TypeInt = (int)value;
    }

    /// <summary>
    /// Looks up ObjectId in the app's database. The result is null if the object no longer exists,
    /// and an unknown TypeInt throws.
    /// </summary>
    [Ignored]
    public ISearchable Object => Type switch
    {
        Models.ObjectType.Credential => Helpers.RealmDBFactory.GetInstance().Find<Credential>(ObjectId),
        Models.ObjectType.Client => Helpers.RealmDBFactory.GetInstance().Find<Client>(ObjectId),
        Models.ObjectType.APIDocument => Helpers.RealmDBFactory.GetInstance().Find<APIDocument>(ObjectId),
        _ => throw new InvalidOperationException("Unknown object type")
    };
}
