/*
 * Wraps a CredentialType so its id and name can be edited, with the name kept HTML-encoded in a
 * field and decoded on read. Save returns a new CredentialType built from the current values
 * rather than changing the wrapped model.
 */
using Pelrevio.App.Interfaces;
using Pelrevio.Core.Models;
using System.Net;
using System;

namespace Pelrevio.App.Models
{
    public class CredentialTypeView : IView<CredentialTypeView, CredentialType>, IEquatable<CredentialTypeView>
    {
        private string _name;

        public long Id { get; set; }
        public CredentialType Model { get; }
        public string Name
        {
            get => WebUtility.HtmlDecode(_name);
            set => _name = WebUtility.HtmlEncode(value);
        }

        public CredentialTypeView(CredentialType credentialType)
        {
            Model = credentialType;
            Id = Model.Id;
            _name = Model.Name;
        }

        public CredentialType Save()
        {
            return new CredentialType
            {
                Id = Id,
                Name = _name
            };
        }

        public bool Equals(CredentialTypeView other)
        {
            if (other == null) return false;

            // Compares decoded names, so stored forms "&amp;" and "&#38;" count as equal;
            // GetHashCode hashes the same decoded Name to stay consistent with this.
            return (Id == other.Id) && (Name == other.Name);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CredentialTypeView);
        }
    }

}
