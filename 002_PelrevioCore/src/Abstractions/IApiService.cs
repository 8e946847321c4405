/*
 * Declares the calls made to the remote API: V2, SSO and MFA authentication with session checks,
 * credential passwords, folders and credential types, TOTP codes, branding, documents and document
 * folders, client and vault lists, image downloads, logging and user-action reporting. Several
 * operations come in both synchronous and Task-returning forms, such as GetDocuments and
 * GetDocumentsAsync or DownloadImage and DownloadImageAsync. Most write operations return a
 * Results object, while the TOTP calls take string ids and return a string or a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using CredentialType = Pelrevio.Core.Models.CredentialType;
using Pelrevio.Core.Models.ApiV2;
using Pelrevio.Core.Services;

namespace Pelrevio.Core.Abstractions;

public interface IApiService
{
    Results V2UserAuthentication(string scope, Account userInfo);
    Results SSOAuthentication(string scope, Account userInfo);
    Task<string> IsSessionActive();
    Task<Results> UserAuthenticated();
    Task<Results> MFAChallenge(string code);
    string GetPasswordFromIdNonAsync(long passwordId);
    Task<string> GetPassword(Credential credential);
    Task<Results> SavePassword(Credential credential);
    Task<Results> DisableCredential(Credential credential);
    Task<string> GetRandomPassword();
    Task<Results> SaveFolder(Models.Folder folder);
    Task<Results> SaveCredentialType(CredentialType credentialType);
    string GetTOTPCode(string passwordID, string username);
    bool AddTOTPCode(string passwordID, string username, string setupCode);
    bool DeleteTOTPCode(string passwordID);
    OrganizationBranding GetOrganizationBranding();
    Task<APIDocumentAttributes> GetDocumentAttributes(long documentId, string templateType);
    /// <summary>
    /// documentList and foldersForClient default to null, so only clientId, template and parentId
    /// are required.
    /// </summary>
    List<DocumentFolderView> GetDocumentFolderViews(long clientId, TemplateType template, long parentId, List<APIDocument> documentList = null, IList<Folder> foldersForClient = null);
    /// <summary>
    /// parentId defaults to 0 and pageIndex to 1, so GetDocuments(clientId, templateId) passes 0
    /// and 1.
    /// </summary>
    List<APIDocument> GetDocuments(long clientId, long templateId, long parentId = 0, int pageIndex = 1);
    Uri V2GetInitializedUri(string transactionType);
    Task<string> GetSSOLoginPage(string datacenter);
    /// <summary>
    /// isVault is a nullable bool, so callers may pass true, false or null; the cancellation token
    /// comes from the caller.
    /// </summary>
    IList<Client> GetListOfClients(bool? isVault, CancellationToken cancellationToken);
    /// <summary>
    /// Returns a nested list, one inner list of Credential objects per entry.
    /// </summary>
    List<List<Credential>> GetListOfClientWithPasswords(CancellationToken cancellationToken);
    APIV2CredentialTypeList GetCredentialTypes();
    APIV2FolderList GetOrgFolders();
    APIV2PermissionList GetPermissions();
    Task<byte[]> DownloadImageAsync(string imageUrl);
    /// <summary>
    /// decodeURL defaults to true, so DownloadImage(url) passes true.
    /// </summary>
    byte[] DownloadImage(string url, bool decodeURL = true);
    /// <summary>
    /// ppRequestID defaults to null and may be left out.
    /// </summary>
    void Log(string type, LogEvent logPayload, string ppRequestID = null);
    Task<Results> SaveUserAction(List<UserAction> userAction);

    Task<List<APIDocument>> GetDocumentsAsync(long clientId, long templateId, long parentId = 0,
        int pageIndex = 1);
    IList<Folder> GetDocumentsFolders(long clientId, string templateType, long parentId = 0,
        bool areFoldersSaving = false);

    Task<IList<Folder>> GetDocumentsFoldersAsync(long clientId, string templateType, long parentId = 0, bool areFoldersSaving = false);
}
