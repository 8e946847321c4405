using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Abstractions.DataService;
using Pelrevio.Core.Models.Legacy;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrevio.Core.Services.DataService;

/// <summary>
/// Keeps downloaded logo images in Realm, one row per URL. AppSettings.LogoId names the row of the
/// organization's current logo, and -1 means there is none.
/// </summary>
public class LogoDataService : BaseDataService<Logo>, ILogoDataService
{
    public LogoDataService(IDatabase database, IApiService api, ILogger logger) : base(database, api, logger)
    {
    }

    #region Download
    /// <summary>
    /// Downloads the image and stores it, replacing the bytes of a row already kept for the same
    /// URL. Returns the row's id, or -1 when the URL gives no image. A failed download throws, so
    /// the caller keeps the logo it had.
    /// </summary>
    public long DownloadLogo(string url)
    {
        if (string.IsNullOrEmpty(url))
            return -1;

        var image = _api.DownloadImage(url);

        return StoreLogo(url, image);
    }

    public async Task<long> DownloadLogoAsync(string url)
    {
        if (string.IsNullOrEmpty(url))
            return -1;

        var image = await _api.DownloadImageAsync(url);

        return StoreLogo(url, image);
    }

    private long StoreLogo(string url, byte[] image)
    {
        if (image == null || image.Length == 0)
            return -1;

        // A fresh instance, as the download may have run on a worker thread.
        var realmDB = GetRealmDB();

        long id = -1;

        realmDB.Write(() =>
        {
            var logos = realmDB.All<Logo>().ToList();
            var logo = logos.FirstOrDefault(x => x.URL == url);

            if (logo == null)
            {
                logo = new Logo(url, image)
                {
                    Id = (logos.Count == 0 ? 0 : logos.Max(x => x.Id)) + 1
                };
            }
            else
            {
                logo.LogoByteArray = image;
            }

            realmDB.Add(logo, update: true);
            id = logo.Id;
        });

        return id;
    }
    #endregion

    #region Sync
    /// <summary>
    /// Downloads the logo named by the stored branding and points AppSettings.LogoId at it, or at
    /// -1 when the branding names no logo. Without stored branding, or when the download fails,
    /// the current logo is kept; a failure is only logged.
    /// </summary>
    public override async Task SyncFromApi(CancellationToken cancellationToken)
    {
        var branding = AppSettings.OrganizationBranding;

        // Without stored branding nothing is known about the logo, so the current one is kept.
        if (branding == null)
            return;

        var url = branding.Logo_Url;

        if (string.IsNullOrEmpty(url))
        {
            AppSettings.LogoId = -1;
            return;
        }

        try
        {
            AppSettings.LogoId = await DownloadLogoAsync(url);
        }
        catch (Exception ex)
        {
            _loggerService.WriteLog("Failed to download the organization logo", ex);
        }
    }
    #endregion
}
