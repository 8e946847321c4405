/*
 * Holds the selected region and the server URLs derived from it, and tracks whether the network
 * and that region's server can be reached. Regions come from a fixed, lazily built list.
 * SetRegionAsync finds an entry, copies its base and atom addresses, and derives the API base URLs
 * through SetUrls. A 60-second timer and every platform connectivity change run
 * CheckNetworkStatus, which combines device Internet access with an HTTP GET on BaseUrl and
 * broadcasts only when that combined result flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Models.Data;
using Microsoft.Maui.Networking;

namespace Pelrevio.Core.Services
{
    public class EnvironmentService : IEnvironmentService
    {
        private readonly IStateService _stateService;
        private readonly IBroadcasterService _broadcasterService;
        private readonly IConnectivity _connectivityService;

        private List<EnvironmentUrlData> _environmentUrlDataList;
        private List<EnvironmentUrlData> _productionEnvironmentList;
        private Timer _networkStatusTimer;
        /// <summary>
        /// Serves as both the first delay and the period, so the first timed check runs a minute
        /// after construction.
        /// </summary>
        private const int NetworkStatusCheckInterval = 60000; // Check every 60 seconds

        /// <summary>
        /// Both flags start true, so a first successful check sends nothing and a first failing one
        /// sends NETWORK_DISCONNECTED.
        /// </summary>
        private bool _isInternetAvailable = true;
        private bool _isDatacenterAvailable = true;

        public EnvironmentService(IStateService stateService, IBroadcasterService broadcasterService, IConnectivity connectivityService = null)
        {
            _stateService = stateService;
            _broadcasterService = broadcasterService;
            _connectivityService = connectivityService ?? Connectivity.Current;
            // The field keeps the timer referenced, and its callback runs on a thread-pool thread.
            _networkStatusTimer = new Timer(CheckNetworkStatusCallback, null, NetworkStatusCheckInterval, NetworkStatusCheckInterval);
            _connectivityService.ConnectivityChanged += Connectivity_ConnectivityChanged;            
        }

        public string BaseUrl { get; set; }

        public string AtomUrl { get; set; }

        public bool UrlsSet { get; private set; }

        public string ApiBaseUrl { get; set; }

        public string ApiV2BaseUrl { get; set; }

        public string AtomApiBaseUrl { get; set; }

        private String URLGETTEMPLATE { get; set; }

        private String URLGETTEMPLATEV2 { get; set; }

        public Region SelectedRegion { get; set; }

        public string GetCurrentDomain()
        {
            // A temporary entry with only Base set lets the existing domain helper parse the
            // current base URL.
            var currentEnvUrls = new EnvironmentUrlData() { Base = BaseUrl };
            return currentEnvUrls.GetDomainOrHostname(true);
        }

        public EnvironmentUrlData GetCurrentEnvironment()
        {
            // Returns null when no entry has the selected region.
            return EnvironmentList.Find(x => x.Region == SelectedRegion);
        }

        /// <summary>
        /// Lookups by name, region or address return the first match in this order, so local and
        /// stage entries come before the five production ones.
        /// </summary>
        public List<EnvironmentUrlData> EnvironmentList => _environmentUrlDataList ??= new()
        {
            EnvironmentUrlData.DefaultLocal,
            EnvironmentUrlData.DefaultStage2,
            EnvironmentUrlData.DefaultStage3,
            EnvironmentUrlData.DefaultStage4,
            EnvironmentUrlData.DefaultStage5,
            EnvironmentUrlData.DefaultStage6,
            EnvironmentUrlData.DefaultStage7,
            EnvironmentUrlData.DefaultStage8,
            EnvironmentUrlData.DefaultStage9,
            EnvironmentUrlData.DefaultStage10,
            EnvironmentUrlData.DefaultStage11,
            EnvironmentUrlData.DefaultStage12,
            EnvironmentUrlData.DefaultUS,
            EnvironmentUrlData.DefaultCA,
            EnvironmentUrlData.DefaultUK,
            EnvironmentUrlData.DefaultAU,
            EnvironmentUrlData.DefaultDE
        };

        public List<EnvironmentUrlData> ProductionEnvironmentList => _productionEnvironmentList ??= new()
        {
            EnvironmentUrlData.DefaultUS,
            EnvironmentUrlData.DefaultCA,
            EnvironmentUrlData.DefaultUK,
            EnvironmentUrlData.DefaultAU,
            EnvironmentUrlData.DefaultDE
        };

        /// <summary>
        /// No stored region falls back to US. The catch only rethrows, so errors reach the caller
        /// unchanged.
        /// </summary>
        public async Task SetUrlsFromStorageAsync()
        {
            try
            {
                var region = await _stateService.GetActiveUserRegionAsync();
                if (region == null)
                {
                    await SetRegionAsync(Region.US); 
                }
                else
                {
                    await SetRegionAsync(region.Value);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string GetUrlTemplateV1()
        {
            if (AppSettings.IsLocalBox)
                return "http://{0}/api/{1}";
            else
                return "https://{0}/api/{1}";
        }
        public string GetUrlTemplateV2()
        {
            if (AppSettings.IsLocalBox)
                return "http://{0}/api/v2/{1}";
            else
                return "https://{0}/api/v2/{1}";
        }

        public async Task<EnvironmentUrlData> SetRegionAsync(string country)
        {
            // Find returns null for a country not in the list, and reading Region then throws
            // NullReferenceException. GetRegion is the lookup that returns null instead.
            var region = EnvironmentList.Find(x => x.Name == country).Region;

            return await SetRegionAsync(region);
        }

        public async Task<EnvironmentUrlData> SetRegionAsync(Region region)
        {
            // An unlisted region leaves envData null, so the lines below throw after
            // SelectedRegion has already been assigned.
            var envData = EnvironmentList.Find(x => x.Region == region);

            SelectedRegion = region;
            BaseUrl = envData.Base;
            AtomUrl = envData.Atom;
            SetUrls(urls: envData);

            return envData;
        }

        public Region? GetRegion(string country)
        {
            return EnvironmentList.FirstOrDefault(x => x.Name == country)?.Region;
        }

        public string GetCountry(Region? region)
        {
            return EnvironmentList.FirstOrDefault(x => x.Region == region)?.Name;
        }

        public string GetCountryFromDatacenter(string domain)
        {
            // Base addresses are matched first, then atom addresses, both by exact string. No
            // match returns an empty string rather than null.
            var environment = EnvironmentList.FirstOrDefault(x => x.Base == domain);

            if (environment == null)
            {
                environment = EnvironmentList.FirstOrDefault(x => x.Atom == domain);
            }

            return environment?.Name ?? string.Empty;
        }

        public string GetDatacenter(string country)
        {
            return EnvironmentList.FirstOrDefault(x => x.Name == country)?.Atom;
        }

        public void SetUrls(EnvironmentUrlData urls)
        {
            UrlsSet = true;

            if (!string.IsNullOrWhiteSpace(urls.Base))
            {
                this.ApiBaseUrl = (urls.Base + "/api");
                this.ApiV2BaseUrl = (urls.Base + "/api/v2");
                this.AtomApiBaseUrl = (urls.Atom + "/api");
            }
            else
            {
                // With Base blank, the API URLs hold that blank value until the defaults below
                // replace them. A non-blank Atom is kept as it is, without "/api".
                this.ApiBaseUrl = urls.Base;
                this.ApiV2BaseUrl = urls.Base;
                this.AtomApiBaseUrl = urls.Atom;

                if (string.IsNullOrWhiteSpace(ApiBaseUrl))
                    this.ApiBaseUrl = "https://us-api.example/api";

                if (string.IsNullOrWhiteSpace(ApiV2BaseUrl))
                    this.ApiV2BaseUrl = "https://us-api.example/api/v2";

                if (string.IsNullOrWhiteSpace(AtomApiBaseUrl))
                    this.AtomApiBaseUrl = "https://us.example";
            }
        }

        public bool IsInternetAvailable()
        {
            try
            {
                // Only full Internet access counts; constrained, local-only or unknown access
                // returns false.
                return _connectivityService.NetworkAccess == NetworkAccess.Internet;
            }
            catch (Exception)
            {                
                return false;           
            }
        }

        public async Task<bool> IsDatacenterAvailable()
        {
            try
            {
                // The ping is skipped when the device lacks Internet, and any exception, including
                // a timeout, counts as unreachable.
                return IsInternetAvailable() && await PingDatacenter(BaseUrl);
                         
            }
            catch
            {
                // If an exception occurred, the connection to the URL may have failed or timed out
                return false;
            }
        }

        private async Task<bool> PingDatacenter(string url)
        {
            // An empty address counts as reachable, so before any region is set only device access
            // decides.
            if (string.IsNullOrEmpty(url)) 
                return true;

            using (var httpClient = new System.Net.Http.HttpClient())
            {
                // Any status outside 200–299 counts as unreachable.
                var response = await httpClient.GetAsync(url);
                return response.IsSuccessStatusCode;
            }
        }

        private void CheckNetworkStatusCallback(object state)
        {
            CheckNetworkStatus();
        }

        /// <summary>
        /// Uses the datacenter flag recorded by the last check, so reading this makes no HTTP
        /// request.
        /// </summary>
        public bool IsNetworkAvailable => IsInternetAvailable() && _isDatacenterAvailable;

        /// <summary>
        /// async void because it is the target of the timer and the connectivity event; callers
        /// cannot await it or see its exceptions.
        /// </summary>
        public async void CheckNetworkStatus()
        {
            var isInternetAvailable = IsInternetAvailable();
            var isDataCenterAvailable = await IsDatacenterAvailable();

            if (isInternetAvailable && isDataCenterAvailable)
            {
                // Both flags are always written together, so either being false means disconnected
                // was the last state broadcast. For example, after a failed check sets both false,
                // the next successful check sets both true and sends NETWORK_CONNECTED once.
                if (!_isInternetAvailable || !_isDatacenterAvailable)
                {
                    // Network connectivity restored
                    _isInternetAvailable = true;
                    _isDatacenterAvailable = true;
                    _broadcasterService.Send("NETWORK_CONNECTED", null);
                }
            }
            else
            {
                // Likewise, only the first failing check after a connected state sends
                // NETWORK_DISCONNECTED, and repeated failures send nothing.
                if (_isInternetAvailable || _isDatacenterAvailable)
                {
                    // Network connectivity disconnected
                    _isInternetAvailable = false;
                    _isDatacenterAvailable = false;
                    _broadcasterService.Send("NETWORK_DISCONNECTED", null);
                }
            }
        }
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            CheckNetworkStatus();
        }
    }
}
