/*
 * Stores in Realm a username and URL linked to a password by its numeric Id, with a use count; no
 * property is woven for change notification.
 */
using PropertyChanged;
using Realms;

namespace Pelrevio.Core.Models
{
    [Preserve(AllMembers = true)]
    public class AutofillAssociation : RealmObject
	{
        [PrimaryKey]
        [DoNotNotify]
        [Preserve]
        public long Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Username { get; set; }

        [DoNotNotify]
        [Preserve]
        public long Password_Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public string URL { get; set; }
        [DoNotNotify]
        [Preserve]
        public long TimesUsed { get; set; }
    }
}
