/*
 * Stores in Realm, under its own Id, the Folder list of one client, which it refers to by numeric
 * Id.
 */
using System.Collections.Generic;
using PropertyChanged;
using Realms;

namespace Pelrevio.Core.Models
{
    [Preserve(AllMembers = true)]
    public class ClientDocumentFolders : RealmObject
    {
        [PrimaryKey]
        [DoNotNotify]
        [Preserve]
        public long Id { get; set; }      

        [DoNotNotify]
        [Preserve]
        public long Client_Id { get; set; }

        /// <summary>
        /// Getter only: Realm supplies the list, so callers change its items and never replace it.
        /// </summary>
        [Preserve]
        public IList<Folder> Client_Folders { get; }
    }
}
