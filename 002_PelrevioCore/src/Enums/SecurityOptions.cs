/*
 * Local lock choices with display Descriptions; Unset is -1, so the default value 0 is None, not
 * Unset.
 */
using System.ComponentModel;

namespace Pelrevio.Core.Enums;

public enum SecurityOptions
{
	[Description("Unset")]
	Unset = -1,
	[Description("None")]
	None = 0,
	[Description("PIN")]
	PIN = 1,
	[Description("Touch ID/Face ID")]
	Biometric = 2
}
