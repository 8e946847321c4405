/*
 * Password view response whose Results carries the password and an integer Legacy value.
 */
namespace Pelrevio.Core.Models
{
    public class APIPasswordView
    {
        public APIPasswordProperty Results { get; set; }
    }

    public class APIPasswordProperty
    {
        public string Password { get; set; }
        public int Legacy { get; set; }
    }
}
