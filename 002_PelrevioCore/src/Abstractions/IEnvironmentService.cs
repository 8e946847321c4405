/*
 * Holds and switches the server environment: the base and Atom URLs, the selected Region,
 * environment lists, and ways to set the region from a country, a Region value or storage. It also
 * converts between countries, regions and datacenters, supplies two URL templates and reports
 * internet, datacenter and network availability.
 */
using System.Collections.Generic;
using Pelrevio.Core.Models.Data;
using System.Threading.Tasks;
using Pelrevio.Core.Enums;

namespace Pelrevio.Core.Abstractions;

public interface IEnvironmentService
{
    string AtomUrl { get; set; }
    string BaseUrl { get; set; }
    Region SelectedRegion { get; set; }
    List<EnvironmentUrlData> EnvironmentList { get; }
    List<EnvironmentUrlData> ProductionEnvironmentList { get; }
    string GetCurrentDomain();
    EnvironmentUrlData GetCurrentEnvironment();
    Task SetUrlsFromStorageAsync();
    Task<EnvironmentUrlData> SetRegionAsync(string country);
    Task<EnvironmentUrlData> SetRegionAsync(Region region);
    /// <summary>
    /// Returns a nullable Region, so callers must handle null; GetCountry accepts the same nullable
    /// type.
    /// </summary>
    Region? GetRegion(string country);
    string GetCountry(Region? region);
    string GetCountryFromDatacenter(string domain);
    string GetDatacenter(string country);
    
    string GetUrlTemplateV1();
    string GetUrlTemplateV2();
    bool IsInternetAvailable();
    Task<bool> IsDatacenterAvailable();
    bool IsNetworkAvailable { get; }
    void CheckNetworkStatus();
}
