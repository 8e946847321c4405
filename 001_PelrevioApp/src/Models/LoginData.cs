/*
 * Holds sign-in details as nullable, settable properties. IsLoaded is true only when Passphrase
 * holds a non-empty string, whatever the other fields contain.
 */
namespace Pelrevio.App.Models
{
    public class LoginData
    {
        public long LogoId { get; set; }

        public string? Username { get; set; }

        public string? Password { get; set; }

        public string? Passphrase { get; set; }
        
        public string? EncryptedPassphrase { get; set; }
       
        public string? Country { get; set; }
        
        public string? Datacenter { get; set; }

        public string? UserId { get; set; }

        public string? OrganizationId { get; set; }

        public bool IsLoaded() => !string.IsNullOrEmpty(Passphrase);
    }
}
