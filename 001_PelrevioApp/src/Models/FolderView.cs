/*
 * Wraps a Folder for editing, holding its name, client name and parent name HTML-encoded in fields
 * that the matching properties decode on read and encode on write. The constructor copies the
 * model's values into the view, and Save builds a new Folder from them. Equality and hashing use
 * all six id and name properties.
 */
using Pelrevio.App.Interfaces;
using Pelrevio.Core.Models;
using System.Net;
using System;

namespace Pelrevio.App.Models
{
    public class FolderView : IView<FolderView, Folder>, IEquatable<FolderView>
    {
        private string _name;
        private string _clientName;
        private string _parentName;

        public long Id { get; set; }
        public Folder Model { get; }
        public string Name
        {
            get => WebUtility.HtmlDecode(_name);
            set => _name = WebUtility.HtmlEncode(value);
        }
        public long ClientId { get; set; }
        public string ClientName
        {
            get => WebUtility.HtmlDecode(_clientName);
            set => _clientName = WebUtility.HtmlEncode(value);
        }
        public long? ParentId { get; set; }
        public string ParentName
        {
            get => WebUtility.HtmlDecode(_parentName);
            set => _parentName = WebUtility.HtmlEncode(value);
        }

        public FolderView(Folder folder)
        {
            Model = folder;
            Id = Model.Id;
            _name = Model.Name;
            // A missing parent becomes 0 here, so Save writes 0 rather than null for a folder
            // loaded without a parent.
            ParentId = Model.Parent_Id ?? 0;
            ClientId = Model.Client_Id;
            _clientName = Model.Client_Name;
            _parentName = Model.ParentFolderName;
        }

        /// <summary>
        /// Passes the encoded fields through unchanged, so names are written back in the form they
        /// were loaded in unless a setter replaced them.
        /// </summary>
        public Folder Save()
        {
            return new Folder
            {
                Id = Id,
                Name = _name,
                Parent_Id = ParentId,
                Client_Id = ClientId,
                Client_Name = _clientName,
                ParentFolderName = _parentName
            };
        }

        public bool Equals(FolderView other)
        {
            if (other == null) return false;

            return Id == other.Id && Name == other.Name && ClientId == other.ClientId && ClientName == other.ClientName && ParentId == other.ParentId && ParentName == other.ParentName;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id, Name, ClientId, ParentId, ClientName, ParentName);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FolderView);
        }
    }

}
