/*
 * Sends HTTP requests through a single shared HttpClient and returns the response body as a
 * string. Each request rebuilds the x-access-token header and asks for JSON, with an optional
 * form-encoded body. A 400 response whose JSON Code marks an expired token is resent once, but
 * only if the token service reports an active session. Without network access a NetworkException
 * is thrown, a SessionException is logged and rethrown, and any other exception is logged and
 * turned into a null result. Send blocks on each task, while SendAsync awaits them. The account is
 * held only for GetAuth and GetDatacenter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Networking;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Exceptions;
using Pelrevio.Core.Models;
using Pelrevio.Core.Models.Domain;
using Pelrevio.Core.Utilities;
using Pelrevio.Core.Utilities.Converters;

namespace Pelrevio.Core.Services;

public class HttpClient_Obsolete : IHttpClient<string, Account>
{
    private const string X_ACCESS_TOKEN = "x-access-token";
    /// <summary>
    /// Code value in a 400 response body that marks the access token as expired.
    /// </summary>
    private const string EXPIRED_TOKEN_ERROR_CODE = "1004";
    public const string DELETE = "DELETE";
    public const string GET = "GET";
    public const string PATCH = "PATCH";
    public const string POST = "POST";
    public const string PUT = "PUT";

    /// <summary>
    /// Shared by every request; PrepareHeader changes its default headers, so header state carries
    /// from one call to the next.
    /// </summary>
    private readonly HttpClient _client;

    private Account _user;

    private ILogger _loggerService;

    /// <summary>
    /// Makes concurrent IsSessionActive calls on this instance check the token service one at a
    /// time.
    /// </summary>
    private readonly object refreshLock = new object();

    /// <summary>
    /// Used only to read the Code field from 400 responses; names match regardless of case, and
    /// public fields are bound as well as properties.
    /// </summary>
    private JsonSerializerOptions _jsonSerializationOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new CustomBooleanConverter(),
            new AutoNumberToStringConverter()
        },
        MaxDepth = 64,
        IncludeFields = true
    };

    public HttpClient_Obsolete()
    {
        _client = new HttpClient();
        // The logger is resolved by key from the service container, not injected.
        _loggerService = ServiceContainer.Resolve<ILogger>("loggerService");
    }

    public HttpClient_Obsolete(Account userInfo) : this()
    {
        SetAuth(userInfo);
    }

    public bool IsAuthHeaderSet()
    {
        return _client.DefaultRequestHeaders.Contains(X_ACCESS_TOKEN);
    }

    public void ResetAuth()
    {
        // Reapplies the stored account; SetAuth only assigns _user.
        SetAuth(_user);
    }

    public string Send(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null, bool decodeUrl = true)
    {
        if (!IsInternetAvailable())
        {
            // A missing connection throws before any request is built, unlike the other failures,
            // which return null.
            throw new NetworkException();
        }

        Console.WriteLine($"*** HttpClient.HeaderAccessToken={HeaderAccessToken}");

        var message = PrepareMessage(url, httpMethod, postData);

        try
        {
            // Blocks the calling thread until the response and then its body are read.
            var response = _client.SendAsync(message).Result;
            var result = response.Content.ReadAsStringAsync().Result;
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var isAccessTokenExpired = IsAccessTokenExpired(result);
                // Runs on every 400 response, even when the body does not report an expired token.
                var hasRefreshToken = RefreshAccessToken();

                Console.WriteLine($"*** HttpClient.AfterSend AccessTokenExpired={isAccessTokenExpired}, RefreshAccessToken={hasRefreshToken}, response={result}");

                if (isAccessTokenExpired && hasRefreshToken)
                {
                    // HttpClient will not send the same request message twice, so it is rebuilt
                    // for the single retry; the retry's body replaces the first even if it fails
                    // again.
                    message = PrepareMessage(url, httpMethod, postData);

                    var newResponse = _client.SendAsync(message).Result;
                    var newResult = newResponse.Content.ReadAsStringAsync().Result;

                    result = newResult;
                }
            }

            // Error statuses other than 400 raise no exception here, so their body is returned
            // like a success.
            return result;
        }
        catch (SessionException sessionException)
        {
            _loggerService.WriteLog($"Failed to refresh tokens: {sessionException.Message}", sessionException);
            throw sessionException;
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog($"Failed to send request: {ex.Message}", ex);
            return null;
        }
    }

    public async Task<string> SendAsync(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null, bool decodeUrl = true)
    {
        if (!IsInternetAvailable())
        {
            throw new NetworkException();
        }

        Console.WriteLine($"*** HttpClient.HeaderAccessToken={HeaderAccessToken}");

        var message = PrepareMessage(url, httpMethod, postData);

        try
        {
            // Same flow as Send, but awaited instead of blocking.
            var response = await _client.SendAsync(message);
            var result = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var isAccessTokenExpired = IsAccessTokenExpired(result);
                var hasRefreshToken = RefreshAccessToken();

                Console.WriteLine($"*** HttpClient.AfterSendAsync AccessTokenExpired={isAccessTokenExpired}, RefreshAccessToken={hasRefreshToken}, response={result}");

                if (isAccessTokenExpired && hasRefreshToken)
                {
                    Console.WriteLine($"*** HttpClient.ResendingMessage url={url} postData={postData}");

                    message = PrepareMessage(url, httpMethod, postData);

                    var newResponse = await _client.SendAsync(message);
                    var newResult = await newResponse.Content.ReadAsStringAsync();

                    Console.WriteLine($"*** HttpClient.AfterResendingMessage result={newResult}");

                    result = newResult;
                }
            }

            return result;
        }
        catch (SessionException sessionException)
        {
            Console.WriteLine($"*** SessionException: " + sessionException.ToString());
            _loggerService.WriteLog($"Failed to refresh tokens: {sessionException.Message}", sessionException);
            throw sessionException;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"*** SendAsyncException: " + ex.ToString());
            _loggerService.WriteLog($"Failed to send request: {ex.Message}", ex);
            return null;
        }
    }

    public Account GetAuth()
    {
        return _user;
    }

    public void SetAuth(Account user)
    {
        _user = user;
    }

    private void PrepareHeader()
    {
        // Add would put a second value next to an existing one, so any old header is removed
        // first.
        if (_client.DefaultRequestHeaders.Contains(X_ACCESS_TOKEN))
        {
            _client.DefaultRequestHeaders.Remove(X_ACCESS_TOKEN);
        }
        var accessToken = string.Empty;
        _client.DefaultRequestHeaders.Add(X_ACCESS_TOKEN, accessToken);

        Console.WriteLine($"*** HttpClient.ResettingHeader x_access_token={accessToken}");
    }

    private string HeaderAccessToken
    {
        get
        {
            if (_client.DefaultRequestHeaders.TryGetValues(X_ACCESS_TOKEN, out var headerTokens))
            {
                return headerTokens.FirstOrDefault();
            }

            return null;
        }
    }

    public string GetDatacenter()
    {
        var environmentService = ServiceContainer.Resolve<IEnvironmentService>("environmentService");

        // Requires an account with Settings set; the region picks a country, and the country picks
        // the datacenter.
        var country = environmentService.GetCountry(_user.Settings.Region);

        return environmentService.GetDatacenter(country);
    }

    public bool IsSessionActive()
    {
        Console.WriteLine("*** HttpClient.IsSessionActive...");

        bool result = false;

        var tokenService = ServiceContainer.Resolve<ITokenService>("tokenService");

        lock (refreshLock)
        {
            // The session counts as active when the token service reports, for the argument 5,
            // that the token needs no refresh.
            result = !tokenService.TokenNeedsRefresh(5);
        }

        return result;
    }

    private HttpRequestMessage PrepareMessage(string url, string httpMethod, List<KeyValuePair<string, string>> postData)
    {
        PrepareHeader();

        HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(httpMethod), url);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        // Form URL Encoded data      
        if (postData != null)
        {
            // Only requests with postData get a body, encoded as
            // application/x-www-form-urlencoded.
            message.Content = new FormUrlEncodedContent(postData);
        }

        return message;
    }

    private bool IsAccessTokenExpired(string result)
    {
        try
        {
            // Unparseable text, or JSON that yields null, ends up in the catch and counts as not
            // expired.
            var response = JsonSerializer.Deserialize<APIV2BaseResponse>(result, _jsonSerializationOptions);

            return response.Code == EXPIRED_TOKEN_ERROR_CODE;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private bool RefreshAccessToken()
    {
        // Sends no request of its own; the answer is just whether the session is still active.
        return IsSessionActive();
    }

    public bool IsInternetAvailable()
    {
        try
        {
            // Only full internet access counts; any exception while reading the status is treated
            // as offline.
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"*** IsInternetAvailableException = " + ex.ToString());
            return false;
        }
    }
}
