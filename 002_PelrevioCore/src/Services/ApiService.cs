using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.ApiV2;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Models.Legacy;
using Pelrevio.Core.Utilities;
using CredentialType = Pelrevio.Core.Models.CredentialType;

namespace Pelrevio.Core.Services;

/// <summary>
/// Talks to the backend through HttpHelper: forms (or a JSON body) out, JSON in, read into the API
/// models case-insensitively. Signing in stores the tokens through the token service, which is
/// what makes the user authenticated and lets HttpHelper refresh the access token.
/// </summary>
public class ApiService : IApiService
{
    /// <summary>
    /// The server's codes for an expired and for an unknown access token.
    /// </summary>
    private const string ExpiredTokenCode = "1004";
    private const string InvalidTokenCode = "1005";

    private readonly IHttpHelper _httpHelper;
    private readonly ITokenService _tokenService;
    private readonly IEnvironmentService _environmentService;

    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true
    };

    public ApiService(IHttpHelper httpHelper, ITokenService tokenService, IEnvironmentService environmentService)
    {
        _httpHelper = httpHelper;
        _tokenService = tokenService;
        _environmentService = environmentService;
    }

    public Uri V2GetInitializedUri(string transactionType)
    {
        return new Uri($"{_environmentService.BaseUrl}/api/v2/{transactionType}");
    }

    #region Authentication

    /// <summary>
    /// Success means the tokens are stored. A user with MFA gets Success false with MFAMethod set,
    /// and the MFA key is kept for MFAChallenge; any other failure carries the server's Message.
    /// </summary>
    public Results V2UserAuthentication(string scope, Account userInfo)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("username", userInfo.Profile.Username),
            new("password", userInfo.Tokens.Password),
            new("organization_key", userInfo.Tokens.Passphrase),
            new("scope", scope)
        };
        return RunSync(() => SignInAsync("auth/login", postData));
    }

    /// <summary>
    /// Trades the code the SSO page handed back (Tokens.AuthCode) for tokens.
    /// </summary>
    public Results SSOAuthentication(string scope, Account userInfo)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("code", userInfo.Tokens.AuthCode),
            new("username", userInfo.Profile.Username),
            new("organization_key", userInfo.Tokens.Passphrase),
            new("scope", scope)
        };
        return RunSync(() => SignInAsync("auth/sso", postData));
    }

    /// <summary>
    /// An empty code asks for a push approval instead of checking a passcode.
    /// </summary>
    public async Task<Results> MFAChallenge(string code)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("mfa_key", await _tokenService.GetMFAKeyAsync()),
            new("code", code)
        };
        return await SignInAsync("auth/mfa", postData);
    }

    /// <summary>
    /// "true" or "false". It answers rather than throws when the session is over; being an
    /// authed call, it also refreshes an access token close to expiry.
    /// </summary>
    public async Task<string> IsSessionActive()
    {
        var results = await UserAuthenticated();
        return results.Success ? "true" : "false";
    }

    /// <summary>
    /// Success tells whether the session is active; Data is the signed-in user's email.
    /// </summary>
    public async Task<Results> UserAuthenticated()
    {
        var response = await _httpHelper.SendAsync(Url("auth/session"), _httpHelper.GET);
        var reply = Deserialize<APISsoAuthentication>(response);
        return new Results
        {
            Success = reply?.Success == true,
            Message = reply?.Message,
            Data = reply?.User_Email
        };
    }

    private async Task<Results> SignInAsync(string transactionType, List<KeyValuePair<string, string>> postData)
    {
        var response = await _httpHelper.SendAsync(Url(transactionType), _httpHelper.POST, postData, authed: false);
        var reply = Deserialize<APIV2Authentication>(response);
        if (reply == null)
        {
            return new Results { Success = false, Message = "No answer from the server." };
        }

        if (reply.Success && !string.IsNullOrEmpty(reply.Mfa_Key))
        {
            await _tokenService.SetMFAKeyAsync(reply.Mfa_Key);
            return new Results { Success = false, MFAMethod = reply.Mfa_Type, Message = "MFA required" };
        }

        if (reply.Success && !string.IsNullOrEmpty(reply.Access_Token))
        {
            await _tokenService.SetTokensAsync(reply.Access_Token, reply.Refresh_Token, reply.Legacy_Token, reply.Expiry_Time);
            return new Results { Success = true };
        }

        return new Results { Success = false, Message = Deserialize<APIV2BaseResponse>(response).Message };
    }

    /// <summary>
    /// datacenter is the region's Atom address. The page's address carries redirect_uri, where the
    /// page sends the browser with the code once the user has signed in.
    /// </summary>
    public async Task<string> GetSSOLoginPage(string datacenter)
    {
        var response = await _httpHelper.SendAsync($"{datacenter}/api/sso/login-url", _httpHelper.GET, authed: false);
        var reply = Deserialize<APISSOLoginURL>(response);
        return reply?.success == true ? reply.ssoUrl : null;
    }

    #endregion

    #region Credentials

    public string GetPasswordFromIdNonAsync(long passwordId)
    {
        return RunSync(() => GetPasswordAsync(passwordId));
    }

    public Task<string> GetPassword(Credential credential)
    {
        return GetPasswordAsync(credential.Id);
    }

    private async Task<string> GetPasswordAsync(long passwordId)
    {
        var reply = await SendAsync<APIV2PasswordView>($"passwords/{passwordId}/password", _httpHelper.GET);
        return reply?.Success == true ? reply.Password : null;
    }

    /// <summary>
    /// Id 0 creates the credential. Id is the credential's id on the server.
    /// </summary>
    public async Task<Results> SavePassword(Credential credential)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("Id", credential.Id.ToString()),
            new("Client_id", credential.Client_Id.ToString()),
            new("Credential_id", credential.CredentialId.ToString()),
            new("Folder_Id", credential.Folder_Id.ToString()),
            new("Username", credential.Username),
            new("Password", credential.Password),
            new("Description", credential.Description),
            new("Url", credential.URL),
            new("Notes", credential.Notes)
        };
        var reply = await SendAsync<APIV2PasswordReturn>("passwords", _httpHelper.POST, postData);
        return new Results
        {
            Success = reply?.Success == true,
            Message = reply?.Message,
            Id = reply?.data?.Id ?? 0
        };
    }

    /// <summary>
    /// Disabling hides the credential from later lists.
    /// </summary>
    public async Task<Results> DisableCredential(Credential credential)
    {
        var id = credential.Id;
        var reply = await SendAsync<APIDisablePasswordReturn>($"passwords/{id}/disable", _httpHelper.POST);
        return new Results { Success = reply?.Success == true, Message = reply?.Message, Id = id };
    }

    public async Task<string> GetRandomPassword()
    {
        var reply = await SendAsync<APIV2PasswordView>("passwords/random", _httpHelper.GET);
        return reply?.Success == true ? reply.Password : null;
    }

    /// <summary>
    /// The server keeps the TOTP secret with the credential, so username is not sent.
    /// </summary>
    public string GetTOTPCode(string passwordID, string username)
    {
        var reply = RunSync(() => SendAsync<APITotp>($"passwords/{passwordID}/totp", _httpHelper.GET));
        return reply?.success == true ? reply.code : null;
    }

    /// <summary>
    /// setupCode is the base32 secret shown by the site.
    /// </summary>
    public bool AddTOTPCode(string passwordID, string username, string setupCode)
    {
        var postData = new List<KeyValuePair<string, string>> { new("secret", setupCode) };
        var reply = RunSync(() => SendAsync<APITotp>($"passwords/{passwordID}/totp", _httpHelper.POST, postData));
        return reply?.success == true;
    }

    public bool DeleteTOTPCode(string passwordID)
    {
        var reply = RunSync(() => SendAsync<APITotp>($"passwords/{passwordID}/totp", _httpHelper.DELETE));
        return reply?.success == true;
    }

    /// <summary>
    /// The clients the user sees; isVault true gives the My Vault, false the others, null all.
    /// Null when the server did not answer.
    /// </summary>
    public IList<Client> GetListOfClients(bool? isVault, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var query = isVault == null ? "" : $"?isVault={isVault.Value.ToString().ToLowerInvariant()}";
        var reply = RunSync(() => SendAsync<APIV2Response<Client>>("clients" + query, _httpHelper.GET));
        return reply?.data;
    }

    /// <summary>
    /// One inner list per client, holding that client's credentials without their passwords.
    /// Null when the server did not answer.
    /// </summary>
    public List<List<Credential>> GetListOfClientWithPasswords(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var reply = RunSync(() => SendAsync<APIUserClientWithPasswords>("passwords", _httpHelper.GET));
        return reply?.Results?.Values
            .SelectMany(client => client.Client_Id ?? new List<APIUserClientPassword>())
            .Select(passwords => passwords.Data ?? new List<Credential>())
            .ToList();
    }

    public APIV2CredentialTypeList GetCredentialTypes()
    {
        return RunSync(() => SendAsync<APIV2CredentialTypeList>("credential-types", _httpHelper.GET));
    }

    /// <summary>
    /// Id 0 creates the type; Id is the saved type's id.
    /// </summary>
    public async Task<Results> SaveCredentialType(CredentialType credentialType)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("Id", credentialType.Id.ToString()),
            new("Name", credentialType.Name)
        };
        var reply = await SendAsync<APIV2CredentialType>("credential-types", _httpHelper.POST, postData);
        return new Results
        {
            Success = reply?.Success == true,
            Message = reply?.Message,
            Id = reply?.Data?.Id ?? 0
        };
    }

    public APIV2FolderList GetOrgFolders()
    {
        return RunSync(() => SendAsync<APIV2FolderList>("folders", _httpHelper.GET));
    }

    /// <summary>
    /// Id 0 creates the folder; Id is the saved folder's id.
    /// </summary>
    public async Task<Results> SaveFolder(Models.Folder folder)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("Id", folder.Id.ToString()),
            new("Name", folder.Name),
            new("Client_Id", folder.Client_Id.ToString()),
            new("Parent_Id", (folder.Parent_Id ?? 0).ToString())
        };
        var reply = await SendAsync<APIV2FolderReturn>("folders", _httpHelper.POST, postData);
        return new Results { Success = reply?.Success == true, Message = reply?.Message, Id = reply?.FolderId ?? 0 };
    }

    public APIV2PermissionList GetPermissions()
    {
        return RunSync(() => SendAsync<APIV2PermissionList>("permissions", _httpHelper.GET));
    }

    #endregion

    #region Branding and images

    /// <summary>
    /// Throws when the branding cannot be had, so the caller keeps the branding it has.
    /// </summary>
    public OrganizationBranding GetOrganizationBranding()
    {
        var reply = RunSync(() => SendAsync<APIOrganizationBranding>("branding", _httpHelper.GET));
        if (reply?.Success != true || reply.Data == null)
        {
            throw new ApiException();
        }

        return reply.Data;
    }

    /// <summary>
    /// The image's bytes, or null when it cannot be fetched. HttpHelper reads replies as text, so
    /// images are fetched here.
    /// </summary>
    public async Task<byte[]> DownloadImageAsync(string imageUrl)
    {
        if (!_environmentService.IsNetworkAvailable)
        {
            throw new NetworkException();
        }

        try
        {
            using var httpClient = new HttpClient();
            var response = await httpClient.GetAsync(imageUrl);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    public byte[] DownloadImage(string url, bool decodeURL = true)
    {
        if (decodeURL)
        {
            url = Uri.UnescapeDataString(url);
        }

        return RunSync(() => DownloadImageAsync(url));
    }

    #endregion

    #region Documents

    public List<DocumentFolderView> GetDocumentFolderViews(long clientId, TemplateType template, long parentId,
        List<APIDocument> documentList = null, IList<Folder> foldersForClient = null)
    {
        return ApiHelper.GetDocumentFolderList(foldersForClient, documentList, template, parentId);
    }

    public List<APIDocument> GetDocuments(long clientId, long templateId, long parentId = 0, int pageIndex = 1)
    {
        return RunSync(() => GetDocumentsAsync(clientId, templateId, parentId, pageIndex));
    }

    /// <summary>
    /// One page (20) of the client's documents of the template's type, whatever their folder.
    /// Null when the server did not answer.
    /// </summary>
    public async Task<List<APIDocument>> GetDocumentsAsync(long clientId, long templateId, long parentId = 0,
        int pageIndex = 1)
    {
        var parameters = ApiHelper.GetDocumentParameters(clientId, templateId, parentId, pageIndex);
        var reply = await SendAsync<APIDocumentList>("documents" + Query(parameters), _httpHelper.GET);
        return reply?.Results;
    }

    public IList<Folder> GetDocumentsFolders(long clientId, string templateType, long parentId = 0,
        bool areFoldersSaving = false)
    {
        return RunSync(() => GetDocumentsFoldersAsync(clientId, templateType, parentId, areFoldersSaving));
    }

    /// <summary>
    /// The client's folders of a document type: those directly under parentId, or all of them when
    /// areFoldersSaving. Null when the server did not answer.
    /// </summary>
    public async Task<IList<Folder>> GetDocumentsFoldersAsync(long clientId, string templateType, long parentId = 0,
        bool areFoldersSaving = false)
    {
        var parameters = ApiHelper.GetDocumentFolderParameters(clientId, templateType, parentId, areFoldersSaving);
        var reply = await SendAsync<APIDocumentFolderList>("documents/folders" + Query(parameters), _httpHelper.GET);
        return reply?.Results;
    }

    /// <summary>
    /// Null when the document's attributes cannot be had (for one the user may not open, say).
    /// </summary>
    public async Task<APIDocumentAttributes> GetDocumentAttributes(long documentId, string templateType)
    {
        var query = Query(new List<KeyValuePair<string, string>> { new("type", templateType) });
        var reply = await SendAsync<APIDocumentAttributes>($"documents/{documentId}/attributes{query}", _httpHelper.GET);
        return reply?.Details == null ? null : reply;
    }

    #endregion

    #region Logs and user actions

    /// <summary>
    /// Sent without a token, so a signed-out app can log too.
    /// </summary>
    public void Log(string type, LogEvent logPayload, string ppRequestID = null)
    {
        var postData = new List<KeyValuePair<string, string>>
        {
            new("type", type),
            new("ppRequestID", ppRequestID),
            new("payload", logPayload.ToJson())
        };
        RunSync(() => _httpHelper.SendAsync($"{_environmentService.AtomUrl}/api/logs", _httpHelper.POST, postData, authed: false));
    }

    /// <summary>
    /// Throws unless the server took the actions, so the caller keeps them to send again.
    /// </summary>
    public async Task<Results> SaveUserAction(List<UserAction> userAction)
    {
        var body = JsonSerializer.Serialize(userAction.Select(a => new { a.Id, a.ItemId, a.ItemType, a.Action, a.ActionDate }));
        var response = await _httpHelper.SendAsync(Url("user-actions"), _httpHelper.POST, body, "application/json");
        await CheckSessionAsync(response);
        var reply = Deserialize<APIV2BaseResponse>(response);
        if (reply?.Success != true)
        {
            throw new ApiException();
        }

        return new Results { Success = true, Message = reply.Message };
    }

    #endregion

    #region Helpers

    private string Url(string transactionType)
    {
        return V2GetInitializedUri(transactionType).AbsoluteUri;
    }

    private static string Query(List<KeyValuePair<string, string>> parameters)
    {
        return "?" + string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));
    }

    /// <summary>
    /// An authed call to {ApiV2BaseUrl}/{transactionType}. Null when the server did not answer.
    /// </summary>
    private async Task<T> SendAsync<T>(string transactionType, string httpMethod,
        List<KeyValuePair<string, string>> postData = null) where T : class
    {
        var response = await _httpHelper.SendAsync(Url(transactionType), httpMethod, postData);
        await CheckSessionAsync(response);
        return Deserialize<T>(response);
    }

    /// <summary>
    /// Throws SessionException when the server refused the access token, or when HttpHelper came
    /// back empty-handed after clearing the tokens because their refresh was refused.
    /// </summary>
    private async Task CheckSessionAsync(string response)
    {
        if (response == null)
        {
            if (string.IsNullOrEmpty(await _tokenService.GetTokenAsync()))
            {
                throw new SessionException("signed out by the server");
            }

            return;
        }

        APIV2BaseResponse reply;
        try
        {
            reply = JsonSerializer.Deserialize<APIV2BaseResponse>(response, _jsonOptions);
        }
        catch (JsonException)
        {
            return;
        }

        if (reply?.Code is ExpiredTokenCode or InvalidTokenCode)
        {
            throw new SessionException(reply.Message);
        }
    }

    private T Deserialize<T>(string response) where T : class
    {
        return string.IsNullOrEmpty(response) ? null : JsonSerializer.Deserialize<T>(response, _jsonOptions);
    }

    /// <summary>
    /// The synchronous members finish their work before they return. The work runs on the thread
    /// pool so that blocking a UI thread cannot deadlock the awaits inside it.
    /// </summary>
    private static T RunSync<T>(Func<Task<T>> work)
    {
        return Task.Run(work).GetAwaiter().GetResult();
    }

    #endregion
}
