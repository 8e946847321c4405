/*
 * Common reply fields for versioned responses: success flag, code, message and warning.
 */
using System;

namespace Pelrevio.Core.Models
{
    public class APIV2BaseResponse
    {
        public Boolean Success { get; set; }
        public String Code { get; set; }
        public String Message { get; set; }
        public String Warning { get; set; }
    }
}
