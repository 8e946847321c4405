/*
 * Keeps one document record as a Realm object that can be used both before and after it is stored.
 * While IsManaged is false, each property reads and writes its own backing field and raises a
 * change notice. Once the object is managed, the same property reads and writes the database by
 * name through GetValue and SetValue. RealmHelper is the hook Realm uses for this type: it creates
 * instances, copies the backing values in when the object is added, and supplies Id as the primary
 * key. VendorClientId is fetched on first read and cached, and CopyToRealm moves any cached values
 * into the stored list.
 */
using System;
using System.Collections.Generic;
using Realms;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using PropertyChanged;

namespace Pelrevio.Core.Models;

/// <summary>
/// Implements ISearchable. PreserveAttribute with AllMembers keeps every member from being trimmed,
/// and the second attribute names RealmHelper as the helper for this type.
/// </summary>
[global::Realms.PreserveAttribute(AllMembers = true)]
[global::Realms.WovenAttribute(typeof(RealmHelper))]
public class APIDocument : global::Realms.RealmObject, ISearchable
{
    /// <summary>
    /// Each backing field holds its property's value only while the object is unmanaged; once
    /// managed, the property ignores it and uses the database.
    /// </summary>
    private long __backingId;
    private long __backingClient_Id;
    private string __backingLabel;
    private string __backingClient_Name;
    private string __backingDescription;
    private long __backingTemplateId;
    private long __backingFolder_Id;
    private string __backingType;
    private string __backingTemplateName;
    private long __backingTemplateTypeId;
    private bool __backingAccessible;
    /// <summary>
    /// Cache for the VendorClientId list handle; cleared in CopyToRealm so the next read fetches
    /// the stored list.
    /// </summary>
    private global::System.Collections.Generic.IList<long> __managedVendorClientId;

    private class RealmHelper : global::Realms.Weaving.IRealmObjectHelper
    {
        public global::Realms.IRealmObjectBase CreateInstance()
        {
            return new global::Pelrevio.Core.Models.APIDocument();
        }
        public global::Realms.ManagedAccessor CreateAccessor()
        {
            return null;
        }
        /// <summary>
        /// Copies the backing values through the property setters, which write to the database once
        /// IsManaged is true. With skipDefaults false every field is written. With it true, a field
        /// is skipped when it holds its type's default, so Client_Id 0, a null Label or Accessible
        /// false leave the stored value alone. Id is not in this list; its value reaches Realm
        /// through TryGetPrimaryKeyValue.
        /// </summary>
        [global::Realms.PreserveAttribute()]
        public void CopyToRealm(global::Realms.IRealmObjectBase instance, bool update, bool skipDefaults)
        {
            var @this = (global::Pelrevio.Core.Models.APIDocument)instance;
            if(!skipDefaults || @this.__backingClient_Id != default(long)) {
                @this.Client_Id = @this.__backingClient_Id;
            }
            if(!skipDefaults || @this.__backingLabel != default(string)) {
                @this.Label = @this.__backingLabel;
            }
            if(!skipDefaults || @this.__backingClient_Name != default(string)) {
                @this.Client_Name = @this.__backingClient_Name;
            }
            if(!skipDefaults || @this.__backingDescription != default(string)) {
                @this.Description = @this.__backingDescription;
            }
            if(!skipDefaults || @this.__backingTemplateId != default(long)) {
                @this.TemplateId = @this.__backingTemplateId;
            }
            if(!skipDefaults || @this.__backingFolder_Id != default(long)) {
                @this.Folder_Id = @this.__backingFolder_Id;
            }
            if(!skipDefaults || @this.__backingType != default(string)) {
                @this.Type = @this.__backingType;
            }
            if(!skipDefaults || @this.__backingTemplateName != default(string)) {
                @this.TemplateName = @this.__backingTemplateName;
            }
            if(!skipDefaults || @this.__backingTemplateTypeId != default(long)) {
                @this.TemplateTypeId = @this.__backingTemplateTypeId;
            }
            if(!skipDefaults || @this.__backingAccessible != default(bool)) {
                @this.Accessible = @this.__backingAccessible;
            }
            // Takes the pending list and nulls the cache first, so VendorClientId on the next line
            // fetches the stored list instead of returning the pending one; PopulateCollection
            // then fills it using the same update and skipDefaults flags.
            var __managedVendorClientId = @this.__managedVendorClientId;
            @this.__managedVendorClientId = default;
            global::Realms.CollectionExtensions.PopulateCollection(__managedVendorClientId, ((global::Pelrevio.Core.Models.APIDocument)instance).VendorClientId, update, skipDefaults);
        }
        /// <summary>
        /// Always succeeds with Id as the key, so a document whose Id was never set has key 0.
        /// </summary>
        [global::Realms.PreserveAttribute()]
        public bool TryGetPrimaryKeyValue(global::Realms.IRealmObjectBase instance, out global::Realms.RealmValue value)
        {
            value = (global::Realms.RealmValue)((global::Pelrevio.Core.Models.APIDocument)instance).Id;
            return true;
        }
        [global::Realms.PreserveAttribute()]
        public RealmHelper()
        {
        }
    }

    [global::Realms.PreserveAttribute()]
    public APIDocument()
    {
    }

    /// <summary>
    /// Primary key. The managed setter uses SetValueUnique where every other property uses
    /// SetValue.
    /// </summary>
    [DoNotNotify]
    [global::Realms.PrimaryKeyAttribute()]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public long Id
    {
        get => IsManaged ? (long)GetValue("Id") : __backingId;
        set { if (IsManaged) SetValueUnique("Id", value); else { __backingId = value; RaisePropertyChanged("Id"); } }
    }

    /// <summary>
    /// Client_Id and the properties after it follow Id's pattern: DoNotNotify keeps PropertyChanged
    /// from adding its own notices, so RaisePropertyChanged fires only in the unmanaged branch and
    /// a managed write raises nothing here.
    /// </summary>
    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public long Client_Id
    {
        get => IsManaged ? (long)GetValue("Client_Id") : __backingClient_Id;
        set { if (IsManaged) SetValue("Client_Id", value); else { __backingClient_Id = value; RaisePropertyChanged("Client_Id"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public string Label
    {
        get => IsManaged ? (string)GetValue("Label") : __backingLabel;
        set { if (IsManaged) SetValue("Label", value); else { __backingLabel = value; RaisePropertyChanged("Label"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public string Client_Name
    {
        get => IsManaged ? (string)GetValue("Client_Name") : __backingClient_Name;
        set { if (IsManaged) SetValue("Client_Name", value); else { __backingClient_Name = value; RaisePropertyChanged("Client_Name"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public string Description
    {
        get => IsManaged ? (string)GetValue("Description") : __backingDescription;
        set { if (IsManaged) SetValue("Description", value); else { __backingDescription = value; RaisePropertyChanged("Description"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public long TemplateId
    {
        get => IsManaged ? (long)GetValue("TemplateId") : __backingTemplateId;
        set { if (IsManaged) SetValue("TemplateId", value); else { __backingTemplateId = value; RaisePropertyChanged("TemplateId"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public long Folder_Id
    {
        get => IsManaged ? (long)GetValue("Folder_Id") : __backingFolder_Id;
        set { if (IsManaged) SetValue("Folder_Id", value); else { __backingFolder_Id = value; RaisePropertyChanged("Folder_Id"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public string Type
    {
        get => IsManaged ? (string)GetValue("Type") : __backingType;
        set { if (IsManaged) SetValue("Type", value); else { __backingType = value; RaisePropertyChanged("Type"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public string TemplateName
    {
        get => IsManaged ? (string)GetValue("TemplateName") : __backingTemplateName;
        set { if (IsManaged) SetValue("TemplateName", value); else { __backingTemplateName = value; RaisePropertyChanged("TemplateName"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public long TemplateTypeId
    {
        get => IsManaged ? (long)GetValue("TemplateTypeId") : __backingTemplateTypeId;
        set { if (IsManaged) SetValue("TemplateTypeId", value); else { __backingTemplateTypeId = value; RaisePropertyChanged("TemplateTypeId"); } }
    }

    [DoNotNotify]
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public bool Accessible
    {
        get => IsManaged ? (bool)GetValue("Accessible") : __backingAccessible;
        set { if (IsManaged) SetValue("Accessible", value); else { __backingAccessible = value; RaisePropertyChanged("Accessible"); } }
    }

    /// <summary>
    /// Has no setter, so callers change the list's contents, never the reference.
    /// </summary>
    [global::Realms.PreserveAttribute()]
    [global::Realms.WovenPropertyAttribute()]
    public global::System.Collections.Generic.IList<long> VendorClientId
    {
        get
        {
            // Fetches the list handle by name once and reuses it until CopyToRealm clears the
            // cache.
            if (__managedVendorClientId == null)
            {
                __managedVendorClientId = GetListValue<long>("VendorClientId");
            }
            return __managedVendorClientId;
        }
    }
}
