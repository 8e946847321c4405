/*
 * Versioned response whose Data holds the organization's branding.
 */
namespace Pelrevio.Core.Models
{
    public class APIOrganizationBranding : APIV2BaseResponse
    {
        #region Properties
        public OrganizationBranding Data { get; set; }
        #endregion

    }
}
