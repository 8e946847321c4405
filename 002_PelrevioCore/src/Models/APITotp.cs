/*
 * TOTP reply: a success flag, a message and the code.
 */
namespace Pelrevio.Core.Models
{
    public class APITotp
    {
        public string message { get; set; }
        public bool success { get; set; }
        public string code { get; set; }
    }
}
