/*
 * Client listing in which Results maps string keys to client details. Each detail has an id, name
 * and password count, and its Client_Id list holds credential groups under Data.
 */
using System.Collections.Generic;

namespace Pelrevio.Core.Models
{
    public class APIUserClientWithPasswords
    {
        public Dictionary<string, APIUserClientDetailWithPasswords> Results { get; set; }
    }

    public class APIUserClientDetailWithPasswords
    {
        public long Id { get; set; }
        public string Client_Name { get; set; }
        public int PasswordCount { get; set; }
        public List<APIUserClientPassword> Client_Id { get; set; }
    }

    public class APIUserClientPassword
    {
        public System.Collections.Generic.List<Credential> Data { get; set; }
    }
}
