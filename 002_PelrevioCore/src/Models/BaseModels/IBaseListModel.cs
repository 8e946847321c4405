using System;
using Microsoft.Maui.Graphics;
using Realms;

namespace Pelrevio.Core.Models.BaseModels
{
    /// <summary>
    /// Contract for a row shown in a searchable list, tying a front-end item to its Realm object
    /// through Id.
    /// </summary>
    public interface IBaseListModel
    {
        /// <summary>
        /// This is a unique ID for finding the link between back end and front end models
        /// </summary>
        long Id { get; }
        RealmObject GetRealmObject { get; }
        int SortOrder { get; }

        /// <summary>
        /// This is icon that is added to a frame before Title and Description
        /// </summary>
        char TypeIcon { get; }
        /// <summary>
        /// Color of the Type Icon
        /// </summary>
        Color TypeIconColor { get; }

        /// <summary>
        /// Returns whether this item matches the given search text; each implementation decides
        /// which fields take part.
        /// </summary>
        bool SearchString(string searchText);

        /// <summary>
        /// Action icon that is set on the far right of a card
        /// </summary>
        char ActionIcon { get; }

        string Title { get; }
        string Description { get; }
        long ClientId { get; }
        bool BelongsToClient { get; }
        string ClientName { get; }
        /// <summary>
        /// This field will be set when it is a child of an organization
        /// </summary>
        long? FolderId { get; }

        bool IsVault { get; }
        bool IsCompanyVault { get; }
    }
}
