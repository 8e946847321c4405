/*
 * Wraps a Client for editing: the constructor copies its id, stored name and sort order, and Save
 * builds a new Client from the current values. Save takes both vault flags from the wrapped model,
 * which the view cannot change. Equality and hashing ignore SortOrderId.
 */
using Pelrevio.App.Interfaces;
using Pelrevio.Core.Models;
using System.Net;
using System;

namespace Pelrevio.App.Models
{
    public class ClientView : IView<ClientView, Client>, IEquatable<ClientView>
    {
        private string _name;

        public long Id { get; set; }
        public Client Model { get; }
        public string Name
        {
            // Held HTML-encoded, as stored: setting "A & B" keeps "A &amp; B", and reading returns
            // "A & B".
            get => WebUtility.HtmlDecode(_name);
            set => _name = WebUtility.HtmlEncode(value);
        }
        public int SortOrderId { get; set; }
        public bool IsVault => Model.IsVault;
        public bool IsCompanyVault => Model.Is_Company_Vault;

        public ClientView(Client client)
        {
            Model = client;
            Id = Model.Id;
            // Set on the field, not the property, so the stored form is not encoded twice.
            _name = Model.Name;
            SortOrderId = Model.SortOrderId;
        }

        /// <summary>
        /// Uses _name rather than Name, so the stored text is kept as it is: "&amp;#38;" reads as
        /// "&amp;", but encoding that again would give "&amp;amp;".
        /// </summary>
        public Client Save()
        {
            return new Client
            {
                Id = Id,
                Name = _name,
                SortOrderId = SortOrderId,
                IsVault = IsVault,
                Is_Company_Vault = IsCompanyVault
            };
        }

        public bool Equals(ClientView other)
        {
            if (other == null) return false;

            return (Id == other.Id) && (Name == other.Name) && (IsVault == other.IsVault) && (IsCompanyVault == other.IsCompanyVault);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name, IsVault, IsCompanyVault);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ClientView);
        }
    }

}
