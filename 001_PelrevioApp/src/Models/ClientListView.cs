/*
 * Wraps a Client as a read-only list row. The client fields are passed straight through, and the
 * list-row members get fixed values. It uses the same sort order (0) and the same icons as folder
 * rows, and the Title is blank. The client's HTML-encoded name is decoded for Description and
 * ClientName, and search matches only against that decoded name. A client row never reports a
 * vault, TOTP or client ownership.
 */
using Pelrevio.Core.Models;
using Pelrevio.App.Interfaces;
using System.Net;

namespace Pelrevio.App.Models
{
    public class ClientListView : IListViewModel<Client>

    {
        readonly Client _client;

        public ClientListView(Client client)
        {
            _client = client;
        }

        public long Id => _client.Id;

        public Client Model 
        { get { return _client; } }

        public string Name => _client.Name;

        public string Email => _client.Email;

        public string Phone => _client.Phone;

        public string Autotask_Id
        {
            get
            {
                return _client.Autotask_Id;
            }
        }

        public string Connectwise_Id
        {
            get
            {
                return _client.Connectwise_Id;
            }
        }

        public int AD
        {
            get
            {
                return _client.AD;
            }
        }

        public int State_Id
        {
            get
            {
                return _client.State_Id;
            }
        }

        public bool IsVault
        {
            get
            {
                return _client.IsVault;
            }
        }

        public bool Is_Company_Vault {
            get
            {
                return _client.Is_Company_Vault;
            }
        }

        public bool? Login_Enabled { 
            get
            {
                return _client.Login_Enabled;
            }
        }

        public int SortOrderId
        {
            get
            {
                return _client.SortOrderId;
            }
        }

        /// <summary>
        /// This is always 0 and does not come from the client, so a client row carries no folder of
        /// its own.
        /// </summary>
        public long? FolderId  
        { get { return 0; } }

        public int SortOrder => 0;

        /// <summary>
        /// The glyphs are the same ones FolderListView uses, so clients and folders look alike in a
        /// list.
        /// </summary>
        public char TypeIcon => '\uF07B';

        public char ActionIcon => '\uF054';

        public string Title { get { return ""; } }
        
        public string Description
        {
            get
            {
                return WebUtility.HtmlDecode(_client.Name);
            }
        }

        public long ClientId {
            get
            {
                return _client.Id;
            }
        }

        public bool BelongsToClient { get { return false; } }

        public string ClientName { get { return WebUtility.HtmlDecode(_client.Name); } }

        public bool IsCompanyVault => false;

        public bool HasTotp => false;

        /// <summary>
        /// The search runs on the decoded name, ignoring case under the invariant culture. For
        /// example, a stored name "Acme &amp;amp; Co" becomes "Acme &amp; Co", so a search for
        /// "&amp; co" matches it.
        /// </summary>
        public bool SearchString(string searchText)
        {
            return Description.Contains(searchText, StringComparison.InvariantCultureIgnoreCase);
        }        
    }
}
