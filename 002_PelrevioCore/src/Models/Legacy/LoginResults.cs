/*
 * Reports a login attempt's status along with its MFA type and message.
 */
using Pelrevio.Core.Enums;
using Realms;

namespace Pelrevio.Core.Models.Legacy;

public class LoginResults
	{
		public LoginStatus LoginStatus { get; set; }
		public string MFAType { get; set; }
		public string Message { get; set; }
	}
