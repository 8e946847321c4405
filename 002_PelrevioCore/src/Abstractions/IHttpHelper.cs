/*
 * HTTP contract that exposes method names as string properties for the httpMethod argument and
 * sends requests synchronously or asynchronously, with form pairs or a raw body and content type,
 * returning a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelrevio.Core.Abstractions;

public interface IHttpHelper
{
    string POST { get; }
    string PUT { get; }
    string GET { get; }
    string PATCH { get; }
    string DELETE { get; }

    /// <summary>
    /// postData defaults to null and authed to true, so Send(url, helper.GET) is a valid call.
    /// </summary>
    string Send(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null, bool authed = true);
    Task<string> SendAsync(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null, bool authed = true);
    Task<string> SendAsync(string url, string httpMethod, string rawBody, string contentType, bool authed = true);

    string GetDatacenter(bool isClover = true);
    string GetLegacyToken();
}
