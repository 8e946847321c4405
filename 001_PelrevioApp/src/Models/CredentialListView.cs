/*
 * Wraps a Credential as a read-only list row. It has sort order 1, where client and folder rows
 * have 0, and it has its own icons. Title and Description decode the stored HTML-encoded text and
 * fall back to placeholder text when it is empty. Search looks at both the description and the
 * username.
 */
using Pelrevio.Core.Models;
using Pelrevio.App.Interfaces;
using System.Net;

namespace Pelrevio.App.Models
{
    public class CredentialListView : IListViewModel<Credential>
    {
        readonly Credential _credential;

        public CredentialListView(Credential credential)
        {
            _credential = credential;
        }

        public long Id => _credential.Id;

        public Credential Model => _credential;

        public int SortOrder => 1;

        public char TypeIcon => '\uF084';

        public char ActionIcon => '\uF142';

        public string Title 
        {
            get
            {
                // A null or empty username gives the literal "No Username" instead of an empty
                // title.
                if (!string.IsNullOrEmpty(_credential.Username))
                {
                    return WebUtility.HtmlDecode(_credential.Username);
                }

                return "No Username";
            }
        }

        public string Description 
        {
            get 
            {
                if (!string.IsNullOrEmpty(_credential.Description))
                {
                    return WebUtility.HtmlDecode(_credential.Description);
                }
                    
                return "No Description";
            }
        }

        public long ClientId {
            get
            {
                return _credential.Client_Id;
            }
        }

        /// <summary>
        /// A credential counts as client-owned only when it exists and sits in neither the personal
        /// vault nor the company vault.
        /// </summary>
        public bool BelongsToClient { get { return _credential is not null && !_credential.IsVault && !_credential.Is_Company_Vault; } }
        public string ClientName { get { return WebUtility.HtmlDecode(_credential.Client_Name); } }
        public long? FolderId { get { return _credential.Folder_Id; } }
        public bool IsVault { get { return _credential.IsVault; } }
        public bool IsCompanyVault { get { return _credential.Is_Company_Vault; } }
        public bool HasTotp { get { return _credential.Totp; } }

        public bool SearchString(string searchText)
        {
            // The first test searches the decoded Description, so the placeholder is searched when
            // the description is empty. The second test uses the raw stored username. A null
            // username makes the ?. expression null, and comparing that with true yields false.
            return Description.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) || _credential.Username?.Contains(searchText, StringComparison.InvariantCultureIgnoreCase) == true;
        }
    }
}
