/*
 * Sends HTTP requests to the API and returns each response body as a string, with an
 * x-access-token header on every request. Each public send path builds a request with
 * PrepareMessage, from form pairs or a raw body, checks that the network is available, and sends
 * it on a new HttpClient. For authed calls the token comes from GetActiveBearerTokenAsync, which
 * may first post the current tokens to the refresh endpoint and store the new access token. A
 * failed refresh clears the stored tokens and throws an ApiException. Inside the send paths that
 * exception, like any other, is logged and turned into a null return, while NetworkException is
 * thrown before the try and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models.Response;

namespace Pelrevio.Core.Utilities;

public class HttpHelper : IHttpHelper
{
    private readonly ITokenService _tokenService;
    private readonly ILogger _logger;
    private readonly IEnvironmentService _environmentService;
    /// <summary>
    /// These verb strings are passed straight to new HttpMethod, so any other verb string a caller
    /// passes is accepted too.
    /// </summary>
    public string DELETE => "DELETE";

    public string GET => "GET";

    public string PATCH => "PATCH";

    public string POST => "POST";

    public string PUT => "PUT";

    public HttpHelper(ITokenService tokenService, IEnvironmentService environmentService, ILogger logger)
    {
        _tokenService = tokenService;
        _logger = logger;
        _environmentService = environmentService;
    }

    /// <summary>
    /// Sends a request to the API, and returns the result
    /// </summary>
    /// <param name="url">Fully qualified URL</param>
    /// <param name="httpMethod">HTTP Method</param>
    /// <param name="postData"></param>
    /// <param name="authed">Should include authorization header</param>
    /// <returns></returns>
    public string Send(string url, string httpMethod, List<KeyValuePair<string, string>>? postData = null, bool authed = true)
    {
        // The network check runs before the try, so NetworkException reaches the caller instead of
        // becoming a null result.
        if (!_environmentService.IsNetworkAvailable)
        {
            throw new NetworkException();
        }
        var httpRequestMessage = PrepareMessage(url, httpMethod, postData);
        try
        {
            var httpClient = new HttpClient();
            // When authed is false, the x-access-token header is still sent, with an empty value.
            if (authed)
            {
                //magic happens here to up the expiration time if they need a new one
                var authHeader = GetActiveBearerTokenAsync().Result;

                PrepareHeader(httpClient, authHeader);
            }
            else
                PrepareHeader(httpClient);
            // The body is returned whatever the status code, so an error response yields its body
            // text, not null.
            var response = httpClient.SendAsync(httpRequestMessage).Result;
            return response.Content.ReadAsStringAsync().Result;
        }
        catch (Exception ex)
        {
            // Exceptions raised here, including an ApiException from a failed token refresh, are
            // logged and become a null return.
            _logger.Error("Failed to send request: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The message is built before the network check, which runs in the shared private SendAsync.
    /// </summary>
    public async Task<string> SendAsync(string url, string httpMethod, List<KeyValuePair<string, string>>? postData = null, bool authed = true)
    {
        var httpRequestMessage = PrepareMessage(url, httpMethod, postData);
        return await SendAsync(httpRequestMessage, authed);
    }

    /// <summary>
    /// A null rawBody sends no content, and a null contentType defaults to application/json.
    /// </summary>
    public async Task<string> SendAsync(string url, string httpMethod, string? rawBody, string? contentType, bool authed = true)
    {
        var httpRequestMessage = PrepareMessage(url, httpMethod, rawBody, contentType);
        return await SendAsync(httpRequestMessage, authed);
    }

    private async Task<string> SendAsync(HttpRequestMessage httpRequestMessage, bool authed = true)
    {
        if (!_environmentService.IsNetworkAvailable)
        {
            throw new NetworkException();
        }
        try
        {
            var httpClient = new HttpClient();
            if (authed)
            {
                //magic happens here to up the expiratiuon time if they need a new one
                var authHeader = await GetActiveBearerTokenAsync();

                PrepareHeader(httpClient, authHeader);
            }
            else
                PrepareHeader(httpClient);

            var response = await httpClient.SendAsync(httpRequestMessage);
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to send request: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Add would append a second value instead of replacing it, so any existing x-access-token
    /// header is removed first.
    /// </summary>
    private void PrepareHeader(HttpClient httpClient, string authHeader = "")
    {
        if (httpClient.DefaultRequestHeaders.Contains("x-access-token"))
        {
            httpClient.DefaultRequestHeaders.Remove("x-access-token");
        }
        httpClient.DefaultRequestHeaders.Add("x-access-token", authHeader);
    }

    private HttpRequestMessage PrepareMessage(string url, string httpMethod, string? rawBody, string? contentType)
    {
        var method = new HttpMethod(httpMethod);
        var httpRequestMessage = new HttpRequestMessage(method, url);
        httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Every request, including the refresh call, asks for JSON and carries the x-client-app
        // header.
        httpRequestMessage.Headers.Add("x-client-app", "mobile");
        if (rawBody != null)
        {
            httpRequestMessage.Content = new StringContent(rawBody, System.Text.Encoding.UTF8, contentType ?? "application/json");
        }
        return httpRequestMessage;
    }

    private HttpRequestMessage PrepareMessage(string url, string httpMethod, List<KeyValuePair<string, string>>? postData)
    {
        var method = new HttpMethod(httpMethod);

        var httpRequestMessage = new HttpRequestMessage(method, url);
        httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        httpRequestMessage.Headers.Add("x-client-app", "mobile");
        if (postData != null)
        {
            // Null postData means the request has no body. Otherwise the pairs are sent
            // form-url-encoded.
            httpRequestMessage.Content = new FormUrlEncodedContent(postData);
        }

        return httpRequestMessage;
    }

    /// <summary>
    /// The cached token is read first, so it is returned unchanged when no refresh is needed or
    /// when the refresh returns null.
    /// </summary>
    private async Task<string> GetActiveBearerTokenAsync()
    {
        var accessToken = await _tokenService.GetTokenAsync();
        // The refresh runs only when the token service reports it is needed, given the argument 5.
        if (_tokenService.TokenNeedsRefresh(5))
        {
            var tokenResponse = await DoRefreshTokenAsync();
            if (tokenResponse != null)
            {
                accessToken = tokenResponse.AccessToken;
            }
        }
        return accessToken;
    }

    /// <summary>
    /// Returns null only when no refresh token is stored. Otherwise it either returns the new token
    /// or throws.
    /// </summary>
    private async Task<IdentityTokenResponse?> DoRefreshTokenAsync()
    {
        var refreshToken = await _tokenService.GetRefreshTokenAsync();

        // A whitespace-only refresh token counts as missing.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return null;
        }
        var accessToken = await _tokenService.GetTokenAsync();
        var refreshTokenUrl = _environmentService.BaseUrl + "/api/v2/auth/refresh";
        var post = new List<KeyValuePair<string, string>>
                {
                    new ("access_token", accessToken),
                    new ("refresh_token", refreshToken)
                };
        var httpRequestMessage = PrepareMessage(refreshTokenUrl, POST, post);
        var httpClient = new HttpClient();
        // The current access token goes both in the form body and in the header.
        PrepareHeader(httpClient, accessToken);
        HttpResponseMessage response;
        try
        {
            response = httpClient.SendAsync(httpRequestMessage).Result;
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            // A transport failure is wrapped as an ApiException whose ErrorResponse has status
            // BadGateway.
            throw new ApiException(HandleWebError(e));
        }

        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            var tokenResponse = JsonSerializer.Deserialize<IdentityTokenResponse>(content);
            // The new token and its expiration are stored, so the next TokenNeedsRefresh check
            // sees them.
            await _tokenService.SetAccessTokenAsync(tokenResponse.AccessToken, tokenResponse.ExpirationTime);

            return tokenResponse;
        }
       
            // Any non-success status clears the stored tokens before throwing.
            await _tokenService.ClearTokenAsync();
       
        // tokenError and authed are both true here, so a 401, a 403 or an invalid_grant 400 gives
        // ApiException a null ErrorResponse.
        throw new ApiException(await HandleErrorAsync(response, true, true));
    }

    private string GetBaseDomainFromURL(string urlString)
    {
        // Only the scheme and host are kept, so port, path and query are dropped.
        var url = new Uri(urlString);
        return $"{url.Scheme}://{url.Host}";
    }

    private ErrorResponse HandleWebError(Exception e)
    {
        return new ErrorResponse
        {
            StatusCode = HttpStatusCode.BadGateway,
            Message = "Exception message: " + e.Message
        };
    }

    /// <summary>
    /// Returns null for auth failures and when reading or parsing the body fails. Otherwise it
    /// returns an ErrorResponse built from the parsed JSON, which is null when the body is not
    /// JSON.
    /// </summary>
    private async Task<ErrorResponse> HandleErrorAsync(HttpResponseMessage response, bool tokenError, bool authed, bool logoutOnUnauthorized = true)
    {
        if (authed)
        {
            // When authed is set, 403 always yields null, and 401 yields null only when
            // logoutOnUnauthorized is true, which is the default.
            if ((logoutOnUnauthorized && response.StatusCode == HttpStatusCode.Unauthorized) ||
                (response.StatusCode == HttpStatusCode.Forbidden))
            {
                return null;
            }
        }

        try
        {
            JsonDocument jsonDocument = null;
            if (IsJsonResponse(response))
            {
                var content = await response.Content.ReadAsStringAsync();
                jsonDocument = JsonDocument.Parse(content);
            }

            if (authed && tokenError && response.StatusCode == HttpStatusCode.BadRequest)
            {
                // GetProperty throws when there is no "error" property, and the catch below turns
                // that into null.
                var error = jsonDocument?.RootElement.GetProperty("error").ToString();

                if (error == "invalid_grant")
                {
                    return null;
                }
            }

            return new ErrorResponse(jsonDocument, response.StatusCode, tokenError);
        }
        catch
        {
            return null;
        }
    }

    private bool IsJsonResponse(HttpResponseMessage response)
    {
        if (response.Content?.Headers == null)
        {
            return false;
        }

        // MediaType leaves out parameters, so "application/json; charset=utf-8" still matches
        // here.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            return true;
        }

        // As a fallback, any raw Content-Type value that contains application/json counts.
        if (response.Content.Headers.TryGetValues("Content-Type", out var headerValues))
        {
            return headerValues?.Any(v => v.Contains("application/json")) == true;
        }

        return false;
    }
    
    public string GetDatacenter(bool isClover = true)
    {
        try
        {
            // Any failure while resolving the environment or its domain returns null.
            return _environmentService.GetCurrentEnvironment().GetDomainOrHostname(isClover);
        }
        catch (Exception)
        {
            return null;
        }
    }
  

    public string GetLegacyToken()
    {
        // Blocks until the token service returns the legacy token.
        return _tokenService.GetLegacyTokenAsync().Result;
    }
}
