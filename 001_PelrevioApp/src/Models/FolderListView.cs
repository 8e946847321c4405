/*
 * Wraps a Folder as a read-only list row. It has sort order 0 and the same icons as client rows.
 * The folder's HTML-encoded name is decoded for Description, and search matches only against that
 * name, ignoring case. A folder row never reports a vault, TOTP or client ownership.
 */
using Pelrevio.Core.Models;
using Pelrevio.App.Interfaces;
using System.Net;

namespace Pelrevio.App.Models
{
    public class FolderListView : IListViewModel<Folder>
    {
        readonly Folder _folder;

        public FolderListView(Folder folder)
        {
            _folder = folder;
        }

        public long Id => _folder.Id;

        public Folder Model => _folder;

        public int SortOrder => 0;

        public char TypeIcon => '\uF07B';

        public char ActionIcon => '\uF054';

        public string Title { get { return ""; } }

        public string Description
        {
            get
            {
                return WebUtility.HtmlDecode(_folder.Name);
            }
        }

        public long ClientId {
            get
            {
                return _folder.Client_Id;
            }
        }

        public bool BelongsToClient { get { return false; } }

        public string ClientName { get { return WebUtility.HtmlDecode(_folder.Client_Name); } }

        /// <summary>
        /// A folder row returns its own Id as FolderId, where a client row returns 0.
        /// </summary>
        public long? FolderId { get { return _folder.Id; } }

        public bool IsVault => false;
        public bool IsCompanyVault => false;
        public bool HasTotp => false;

        public bool SearchString(string searchText)
        {
            return Description.Contains(searchText, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
