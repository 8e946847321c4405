/*
 * Supplies the application id: GetAppIdAsync passes the "appId" key to a helper that returns the
 * same fixed string on every call, whatever the key or storage contents.
 */
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;

namespace Pelrevio.Core.Services
{
    public class AppIdService : IAppIdService
    {
        private readonly IStorageService _storageService;

        public AppIdService(IStorageService storageService)
        {
            _storageService = storageService;
        }

        public Task<string> GetAppIdAsync()
        {
            return MakeAndGetAppIdAsync("appId");
        }

        private async Task<string> MakeAndGetAppIdAsync(string key)
        {
            return("00000000-0000-0000-0000-000000000000");
        }
    }
}
