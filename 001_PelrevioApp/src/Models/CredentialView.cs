/*
 * Gives an editable copy of a Credential. The constructor loads the model's stored text, which is
 * HTML-encoded, straight into backing fields. The setters encode new text and the getters decode
 * it. Save builds a new Credential from the backing fields and does not change the original Model,
 * so text goes back to storage in encoded form. Equality compares the decoded properties across
 * all fields, and the hash uses only a few of them.
 */
using Pelrevio.Core.Models;
using Pelrevio.App.Interfaces;
using System.Net;

namespace Pelrevio.App.Models
{
    public class CredentialView : IEquatable<CredentialView>, IView<CredentialView, Credential>
    {
        /// <summary>
        /// These fields always hold HTML-encoded text, either copied as-is from the model or
        /// encoded by a setter. Writing to them directly with plain text would break the decode and
        /// encode round trip.
        /// </summary>
        string _description;
        string _clientName;
        string _username;
        string _url;
        string _notes;
        string _credentialTypeName;

        public long Id { get; set; }

        public Credential Model { get; }

        public string Description 
        {
            get
            {
                if(!string.IsNullOrEmpty(_description))
                {
                    return WebUtility.HtmlDecode(_description);
                }
                
                return "No Description";
            }

            set
            {
                // Setting "a&b" stores "a&amp;b". Save writes the encoded form back.
                _description = WebUtility.HtmlEncode(value);
            }
        }

        public long ClientId { get; set; }

        public string ClientName 
        {
            get
            {
                return WebUtility.HtmlDecode(_clientName);
            }

            set
            {
                _clientName = WebUtility.HtmlEncode(value);
            }
        }

        public string Title => Username;

        public long FolderId { get; set; }
        
        /// <summary>
        /// This reads the original Model rather than FolderId, so it still reflects the folder from
        /// construction after FolderId is changed.
        /// </summary>
        public bool IsNotRootFolder => Model.Folder_Id != 0;

        public string Username 
        { 
            get 
            {
                if (!string.IsNullOrEmpty(_username))
                {
                    return WebUtility.HtmlDecode(_username);
                }

                return "No Username";
            }
            set
            {
                _username = WebUtility.HtmlEncode(value);
            }
        }

        /// <summary>
        /// This checks the raw field, so it stays false for an empty username even though the
        /// Username getter returns "No Username".
        /// </summary>
        public bool IsUserNotEmpty => !string.IsNullOrEmpty(_username);

        public string Password { get; set; }
        
        public bool HasTotp => Totp;

        public bool Totp { get; set; }

        public bool IsURLNotEmpty => !string.IsNullOrEmpty(URL);

        public string URL
        {
            get 
            {
                return WebUtility.HtmlDecode(_url);
            }

            set 
            {
                _url = WebUtility.HtmlEncode(value);
            }
        }

        public string Notes 
        {
            get 
            {
                return WebUtility.HtmlDecode(_notes);
            }
            set 
            {
                _notes = WebUtility.HtmlEncode(value);
            }
        }

        public bool IsNotesNotEmpty => !string.IsNullOrEmpty(Notes);

        public long CredentialTypeId { get; set; }

        public string CredentialTypeName 
        {
            get
            {
                return WebUtility.HtmlDecode(_credentialTypeName);
            }
            set
            {
                _credentialTypeName = WebUtility.HtmlEncode(value);
            }
        }

        public bool IsTypeNotEmpty => !string.IsNullOrEmpty(CredentialTypeName);

        public bool IsMyVault { get; set; }

        public bool IsCompanyVault { get; set; }

        /// <summary>
        /// The constructor copies the model's strings without encoding them, because the stored
        /// values are expected to be encoded already. Password and the numeric and flag fields are
        /// taken as they are.
        /// </summary>
        public CredentialView(Credential credential)
        {
            Model = credential;

            Id = Model.Id;

            _description = Model.Description;
            ClientId = Model.Client_Id;
            _clientName = Model.Client_Name;

            FolderId = Model.Folder_Id;

            _username = Model.Username;
            Password = Model.Password;
            Totp = Model.Totp;

            _url = Model.URL;
            _notes = Model.Notes;

            CredentialTypeId = Model.CredentialId;

            _credentialTypeName = Model.Credential_Name;
            
            IsMyVault = Model.IsVault;
            IsCompanyVault = Model.Is_Company_Vault;
        }

        /// <summary>
        /// Each text field is written from its backing field, so text that was never edited goes
        /// back exactly as it was loaded. Password is written unencoded, just as it was read.
        /// </summary>
        public Credential Save()
        {
            return new Credential()
            {
                Id = Id,
                Description = _description,
                Client_Id = ClientId,
                Client_Name = _clientName,
                Folder_Id = FolderId,
                Username = _username,
                Password = Password,
                Totp = Totp,
                URL = _url,
                Notes = _notes,
                CredentialId = CredentialTypeId,
                Credential_Name = _credentialTypeName,
                IsVault = IsMyVault,
                Is_Company_Vault = IsCompanyVault,
            };
        }

        public bool Equals(CredentialView other)
        {
            if (other == null) return false;

            // The string comparisons go through the decoding getters. Because of the placeholders,
            // an empty description and a null description both compare as "No Description" and so
            // count as equal.
            return Id == other.Id &&
                   Description == other.Description &&
                   ClientId == other.ClientId &&
                   ClientName == other.ClientName &&
                   FolderId == other.FolderId &&
                   Username == other.Username &&
                   Password == other.Password &&
                   HasTotp == other.HasTotp &&
                   URL == other.URL &&
                   Notes == other.Notes &&
                   CredentialTypeId == other.CredentialTypeId &&
                   CredentialTypeName == other.CredentialTypeName &&
                   IsMyVault == other.IsMyVault &&
                   IsCompanyVault == other.IsCompanyVault;
        }

        public override int GetHashCode()
        {
            // The hash combines only fields that Equals also compares. Two views that are equal
            // therefore always produce the same hash.
            return HashCode.Combine(Id, Description, ClientId, Username, CredentialTypeId);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as CredentialView);
        }
    }
}
