/*
 * Stores one client in Realm under a unique Id, with name, email and phone, ids for external
 * systems kept as strings, vault flags, a login setting and a sort position. It implements
 * ISearchable, so it can be passed wherever that interface is expected. Every property is marked
 * so PropertyChanged does not weave change notification into it.
 */
using PropertyChanged;
using Realms;

namespace Pelrevio.Core.Models
{
    [Preserve(AllMembers = true)]
    public class Client : RealmObject, ISearchable
	{
        [PrimaryKey]
        [DoNotNotify]
        [Preserve]
        public long Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Name { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Email { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Phone { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Autotask_Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public string Connectwise_Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public int AD { get; set; }

        [DoNotNotify]
        [Preserve]
        public int State_Id { get; set; }

        [DoNotNotify]
        [Preserve]
        public bool IsVault { get; set; }

        [DoNotNotify]
        [Preserve]
        public bool Is_Company_Vault { get; set; }

        /// <summary>
        /// Nullable, so a client can hold no value here, which is distinct from false.
        /// </summary>
        [DoNotNotify]
        [Preserve]
        public bool? Login_Enabled { get; set; }
        [DoNotNotify]
        [Preserve]
        public int SortOrderId { get; set; }

    }
}
