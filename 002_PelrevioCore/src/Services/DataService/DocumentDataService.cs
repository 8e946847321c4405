using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Legacy;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps each client's documents, document folders and document attributes for offline reading.
/// Documents are stored per client and template type; document folders live in the Folder table
/// with the template's folder type in Type; attributes are stored per document as key and value
/// text.
/// </summary>
public class DocumentDataService : BaseDataService<APIDocument>, IDocumentDataService
{
    /// <summary>
    /// The client list's rows: Passwords (70) opens the client's credentials, and every other id
    /// is a document type of DocumentConstants.DocumentTypes. Asset (1) and Articles (30) are the
    /// names the global search knows; Articles and Files are the types with folders. Each icon is
    /// one Font Awesome glyph, from the brands font for Active Directory (2) and the solid font
    /// otherwise.
    /// </summary>
    private static readonly List<TemplateType> _templateTypes = new()
    {
        new TemplateType(70, "Passwords", "\uf084", 1),
        new TemplateType(1, "Asset", "\uf1b2", 2),
        new TemplateType(2, "Active Directory", "\uf17a", 2),
        new TemplateType(5, "Application", "\uf2d0", 2),
        new TemplateType(6, "Backup", "\uf1c0", 2),
        new TemplateType(7, "Email", "\uf0e0", 2),
        new TemplateType(8, "File Sharing", "\uf1e0", 2),
        new TemplateType(21, "Contact", "\uf2b9", 2),
        new TemplateType(24, "Location", "\uf3c5", 2),
        new TemplateType(9, "Internet", "\uf0ac", 2),
        new TemplateType(10, "LAN", "\uf6ff", 2),
        new TemplateType(11, "Printing", "\uf02f", 2),
        new TemplateType(12, "Remote Access", "\uf108", 2),
        new TemplateType(13, "Vendor", "\uf54e", 2),
        new TemplateType(14, "Virtualization", "\uf233", 2),
        new TemplateType(15, "Voice", "\uf095", 2),
        new TemplateType(16, "Wireless", "\uf1eb", 2),
        new TemplateType(17, "Licencing", "\uf573", 2),
        new TemplateType(18, "Custom", "\uf013", 2),
        new TemplateType(60, "SSL", "\uf023", 2),
        new TemplateType(50, "Domain", "\uf0e8", 2),
        new TemplateType(30, "Articles", "\uf15c", 3),
        new TemplateType(40, "Files", "\uf07c", 3),
    };

    public DocumentDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    #region Load
    public List<TemplateType> GetTemplateTypes()
    {
        // A copy, so a caller changing the list does not change the next caller's.
        return _templateTypes.ToList();
    }

    /// <summary>
    /// The client's stored documents of one template type, or of every type when templateTypeId is
    /// 0.
    /// </summary>
    public List<APIDocument> GetAPIClientDocument(long clientId, long templateTypeId = 0)
    {
        return All().Where(x => x.Client_Id == clientId && (templateTypeId == 0 || x.TemplateTypeId == templateTypeId)).ToList();
    }

    /// <summary>
    /// The client's stored document folders of one folder type. Template types without folders
    /// have a null folder type and get an empty list, so credential folders never show up here.
    /// </summary>
    public List<Folder> GetClientDocumentFolder(long clientId, string folderType)
    {
        if (string.IsNullOrEmpty(folderType) || db is not Realm conn)
            return new List<Folder>();

        return conn.All<Folder>().ToList().Where(x => x.Client_Id == clientId && x.Type == folderType).ToList();
    }

    /// <summary>
    /// The stored attributes of a document, keyed by the document's id. Empty when none are
    /// stored, in which case the caller asks the server.
    /// </summary>
    public Dictionary<long, List<DocumentDetails>> GetClientDocumentAttributes(long documentID, string type)
    {
        if (db is not Realm conn)
            return new Dictionary<long, List<DocumentDetails>>();

        return conn.All<APIDocumentAttributeDetails>().ToList()
            .Where(x => x.Id == documentID && (type == null || x.Type == type))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => x.SelectMany(y => y.Detail ?? new List<DocumentDetails>()).ToList());
    }

    /// <summary>
    /// Fetches a document's attributes from the server and keeps them for offline reading. Null
    /// when they could not be fetched.
    /// </summary>
    public async Task<APIDocumentAttributes> GetDocumentAttributes(long documentId, string documentItemType)
    {
        try
        {
            var attributes = await _api.GetDocumentAttributes(documentId, documentItemType);

            if (attributes?.Details != null)
                await AddClientDocumentAttributes(new List<APIDocumentAttributeDetails> { ToAttributeDetails(documentId, documentItemType, attributes) });

            return attributes;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to get document attributes", ex);
        }

        return null;
    }

    /// <summary>
    /// The first page (20) of the client's documents of one template type, or null when it could
    /// not be fetched. The documents page asks the server for the next pages as they are scrolled to.
    /// </summary>
    public async Task<List<APIDocument>> GetArticlesfromAPI(long clientId, long templateId)
    {
        return (await _api.GetDocumentsAsync(clientId, templateId, 0, 1))?.Where(x => x != null).ToList();
    }
    #endregion

    #region Save
    /// <summary>
    /// Fetches the client's documents, their folders and their attributes from the server and
    /// stores them, for one template type or, without one, for every document type. A type that
    /// fails is logged and the next one is tried; what was stored for it stays.
    /// </summary>
    public async Task SaveDocuments(long clientID, bool isCompanyVault = false, TemplateType templateType = null)
    {
        var templates = templateType != null ? new List<TemplateType> { templateType } : GetTemplateTypes();

        foreach (var template in templates)
        {
            if (_cancellationToken.IsCancellationRequested)
                break;

            // Passwords (70) is not a document type.
            if (!DocumentConstants.DocumentTypes.ContainsKey(template.Id))
                continue;

            try
            {
                var documents = await GetArticlesfromAPI(clientID, template.Id);

                if (documents == null)
                    continue;

                documents = await AddClientApiDocuments(documents, clientID, template.Id);

                if (template.FolderType != null)
                    await SaveDocumentFolders(clientID, template);

                await SaveDocumentAttributes(clientID, template.Id, documents);
            }
            catch (Exception ex)
            {
                _loggerService.WriteLog($"Failed to save documents of type {template.Name} for client {clientID}", ex);
            }
        }
    }

    /// <summary>
    /// Replaces the client's stored documents of one template type with the given ones, and drops
    /// the attributes of the documents that are gone. Each document is stamped with the client,
    /// the template type and the type name when it lacks them.
    /// </summary>
    public async Task<List<APIDocument>> AddClientApiDocuments(List<APIDocument> clientDocuments, long clientID, long templateTypeId = 0)
    {
        var documents = clientDocuments?.Where(x => x != null).ToList() ?? new List<APIDocument>();

        foreach (var document in documents)
        {
            if (document.Client_Id == 0)
                document.Client_Id = clientID;

            if (templateTypeId > 0)
            {
                document.TemplateTypeId = templateTypeId;

                if (string.IsNullOrEmpty(document.Type) && DocumentConstants.DocumentTypes.TryGetValue(templateTypeId, out var documentType))
                    document.Type = documentType;
            }
        }

        var newIds = new HashSet<long>(documents.Select(x => x.Id));

        var realmDB = GetRealmDB();
        // The models do not override Equals, so the removed documents are chosen by Id here.
        var removedDocuments = realmDB.All<APIDocument>().ToList()
            .Where(x => x.Client_Id == clientID && (templateTypeId == 0 || x.TemplateTypeId == templateTypeId) && !newIds.Contains(x.Id))
            .ToList();
        var removedIds = new HashSet<long>(removedDocuments.Select(x => x.Id));
        var removedAttributes = realmDB.All<APIDocumentAttributeDetails>().ToList().Where(x => removedIds.Contains(x.Id)).ToList();

        await realmDB.WriteAsync(() =>
        {
            foreach (var document in documents)
            {
                realmDB.Add(document, update: true);
            }
        }, _cancellationToken);

        RemoveDeletedItems(realmDB, removedDocuments, documents);
        RemoveAttributes(realmDB, removedAttributes);

        return documents;
    }

    /// <summary>
    /// Upserts document folders for a client. Replacing a folder type's folders is done by
    /// SaveDocumentFolders, which knows the type.
    /// </summary>
    public async Task<List<Folder>> AddDocumentFolders(List<Folder> documentFolders, long clientID)
    {
        var folders = documentFolders?.Where(x => x != null).ToList() ?? new List<Folder>();

        foreach (var folder in folders)
        {
            if (folder.Client_Id == 0)
                folder.Client_Id = clientID;

            // A parent id of 0 means top level, which is kept as null like the credential folders.
            if (folder.Parent_Id == 0)
                folder.Parent_Id = null;
        }

        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            foreach (var folder in folders)
            {
                realmDB.Add(folder, update: true);
            }
        }, _cancellationToken);

        return folders;
    }

    /// <summary>
    /// Fetches every folder of the client for one template type, or for each template type with
    /// folders when none is given, and replaces the stored folders of that type.
    /// </summary>
    public async Task SaveDocumentFolders(long clientID, TemplateType template = null)
    {
        var templates = template != null ? new List<TemplateType> { template } : GetTemplateTypes();

        foreach (var item in templates.Where(x => x.FolderType != null))
        {
            // With areFoldersSaving set no parent is sent, so the server answers with every folder
            // of the type.
            var serverFolders = await _api.GetDocumentsFoldersAsync(clientID, item.FolderType, 0, true);

            // A null list means nothing was fetched, which is not the same as no folders.
            if (serverFolders == null)
                continue;

            var folders = serverFolders.Where(x => x != null).ToList();

            foreach (var folder in folders)
            {
                folder.Type = item.FolderType;
            }

            var newIds = new HashSet<long>(folders.Select(x => x.Id));

            var realmDB = GetRealmDB();
            var removedFolders = realmDB.All<Folder>().ToList()
                .Where(x => x.Client_Id == clientID && x.Type == item.FolderType && !newIds.Contains(x.Id))
                .ToList();

            folders = await AddDocumentFolders(folders, clientID);

            RemoveDeletedItems(realmDB, removedFolders, folders);
        }
    }

    /// <summary>
    /// Fetches and stores the attributes of the given documents, or of the client's stored
    /// documents of the template type when none are given. A document whose attributes cannot be
    /// fetched keeps what was stored for it.
    /// </summary>
    public async Task SaveDocumentAttributes(long clientId, long templateId = 0, List<APIDocument> allClientDocuments = null)
    {
        var documents = (allClientDocuments ?? GetAPIClientDocument(clientId, templateId))
            .Select(x => (x.Id, x.Type))
            .ToList();

        var attributeDetails = new List<APIDocumentAttributeDetails>();

        foreach (var (id, type) in documents)
        {
            if (_cancellationToken.IsCancellationRequested)
                break;

            try
            {
                var attributes = await _api.GetDocumentAttributes(id, type);

                if (attributes?.Details != null)
                    attributeDetails.Add(ToAttributeDetails(id, type, attributes));
            }
            catch (Exception ex)
            {
                _loggerService.WriteLog($"Failed to get attributes of document {id}", ex);
            }
        }

        await AddClientDocumentAttributes(attributeDetails);
    }

    /// <summary>
    /// Stores document attributes, replacing those already stored for the same document and type.
    /// </summary>
    public async Task<List<APIDocumentAttributeDetails>> AddClientDocumentAttributes(List<APIDocumentAttributeDetails> apiDocumentAttributes)
    {
        var attributes = apiDocumentAttributes?.Where(x => x != null).ToList() ?? new List<APIDocumentAttributeDetails>();

        if (attributes.Count == 0)
            return attributes;

        var realmDB = GetRealmDB();
        var keys = new HashSet<(long, string)>(attributes.Select(x => (x.Id, x.Type)));
        var replacedAttributes = realmDB.All<APIDocumentAttributeDetails>().ToList()
            .Where(x => keys.Contains((x.Id, x.Type)))
            .ToList();

        RemoveAttributes(realmDB, replacedAttributes);

        await realmDB.WriteAsync(() =>
        {
            foreach (var attribute in attributes)
            {
                // The attributes have no primary key, so they are added rather than upserted.
                realmDB.Add(attribute, update: false);
            }
        }, _cancellationToken);

        return attributes;
    }

    /// <summary>
    /// Each attribute value is kept as its JSON text, which the detail page reads back as a
    /// DocumentAttribute.
    /// </summary>
    private static APIDocumentAttributeDetails ToAttributeDetails(long documentId, string type, APIDocumentAttributes attributes)
    {
        var attributeDetails = new APIDocumentAttributeDetails
        {
            Id = documentId,
            Type = type
        };

        foreach (var detail in attributes.Details)
        {
            attributeDetails.Detail.Add(new DocumentDetails
            {
                Key = detail.Key,
                Value = detail.Value?.ToString()
            });
        }

        return attributeDetails;
    }

    /// <summary>
    /// Removes attribute rows together with their key and value rows.
    /// </summary>
    private static void RemoveAttributes(Realm realmDB, List<APIDocumentAttributeDetails> attributes)
    {
        if (attributes.Count == 0)
            return;

        realmDB.Write(() =>
        {
            foreach (var attribute in attributes)
            {
                try
                {
                    foreach (var detail in attribute.Detail?.ToList() ?? new List<DocumentDetails>())
                    {
                        realmDB.Remove(detail);
                    }

                    realmDB.Remove(attribute);
                }
                catch
                {

                }
            }
        });
    }
    #endregion

    #region Sync
    /// <summary>
    /// Saves the documents of every stored client, so it runs after the client sync. It is started
    /// without being awaited, so every failure is logged here rather than thrown.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        try
        {
            var clients = GetRealmDB().All<Client>().ToList()
                .Select(x => (x.Id, x.Is_Company_Vault))
                .ToList();

            foreach (var (id, isCompanyVault) in clients)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                await SaveDocuments(id, isCompanyVault);
            }
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to sync documents", ex);
        }
        finally
        {
            // A later refresh from the documents page is not tied to this sync's cancellation.
            _cancellationToken = default;
        }
    }
    #endregion

    #region Reset
    /// <summary>
    /// Removes the documents, their attributes and the document folders; the credential folders
    /// are cleared by FolderDataService.
    /// </summary>
    public override async Task Reset()
    {
        var realmDB = GetRealmDB();
        await realmDB.WriteAsync(() =>
        {
            realmDB.RemoveAll<APIDocument>();
            realmDB.RemoveAll<APIDocumentAttributeDetails>();
            realmDB.RemoveAll<DocumentDetails>();

            foreach (var folder in realmDB.All<Folder>().ToList().Where(x => x.Type != null))
            {
                realmDB.Remove(folder);
            }
        });
    }
    #endregion
}
