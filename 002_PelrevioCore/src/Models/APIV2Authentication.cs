/*
 * Sign-in response with legacy, access and refresh tokens, expiry time, MFA fields and encrypted
 * passphrase. Success starts false, so it stays false unless set. Internal to the assembly.
 */
using System;

namespace Pelrevio.Core.Models
{
    class APIV2Authentication
    {
        public Boolean Success { get; set; } = false;
        public String Legacy_Token { get; set; }
        public String Access_Token { get; set; }
        public String Refresh_Token { get; set; }
        public String Expiry_Time { get; set; }
        public String Mfa_Key { get; set; }
        public String Mfa_Type { get; set; }
        public String Encrypted_Passphrase { get; set; }
    }
}
