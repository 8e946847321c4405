using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions.DataService;

public interface IDocumentDataService : IDataService<APIDocument>
{
    Task<List<APIDocumentAttributeDetails>> AddClientDocumentAttributes(List<APIDocumentAttributeDetails> apiDocumentAttributes);
    /// <summary>
    /// The result is keyed by long, with a list of DocumentDetails for each key.
    /// </summary>
    Dictionary<long, List<DocumentDetails>> GetClientDocumentAttributes(long documentID, string type);
    List<APIDocument> GetAPIClientDocument(long clientId, long templateTypeId = 0);
    /// <summary>
    /// templateTypeId defaults to 0, so a call without it passes 0.
    /// </summary>
    Task<List<APIDocument>> AddClientApiDocuments(List<APIDocument> clientDocuments, long clientID, long templateTypeId = 0);
    Task<List<Models.Folder>> AddDocumentFolders(List<Models.Folder> documentFolders, long clientID);
    List<Models.Folder> GetClientDocumentFolder(long clientId, string folderType);
    /// <summary>
    /// isCompanyVault defaults to false and templateType to null, so SaveDocuments(clientID) is a
    /// valid call.
    /// </summary>
    Task SaveDocuments(long clientID, bool isCompanyVault = false, TemplateType templateType = null);
    List<TemplateType> GetTemplateTypes();
    /// <summary>
    /// templateId defaults to 0 and allClientDocuments to null, so only clientId is required.
    /// </summary>
    Task SaveDocumentAttributes(long clientId, long templateId = 0, List<APIDocument> allClientDocuments = null);
    /// <summary>
    /// template is optional and defaults to null.
    /// </summary>
    Task SaveDocumentFolders(long clientID, TemplateType template = null);
    Task<List<APIDocument>> GetArticlesfromAPI(long clientId, long templateId);
    Task<APIDocumentAttributes> GetDocumentAttributes(long documentId, string documentItemType);
}
