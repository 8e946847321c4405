/*
 * Sends HTTP requests generically, with K as the response type and V as the auth type: auth is
 * held through GetAuth and SetAuth, and Send or SendAsync take optional key-value post data.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services
{
    public interface IHttpClient<K, V>
    {
        V GetAuth();
        void SetAuth(V auth);

        K Send(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null,
            bool decodeUrl = true);


        Task<K> SendAsync(string url, string httpMethod, List<KeyValuePair<string, string>> postData = null,
            bool decodeUrl = true);
    }
}
