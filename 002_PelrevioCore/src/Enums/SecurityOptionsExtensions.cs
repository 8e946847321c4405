/*
 * Converts SecurityOptions to and from display text: Description reads the DescriptionAttribute
 * and falls back to the value's name, and FromString maps text back to a value.
 */
using System.ComponentModel;

namespace Pelrevio.Core.Enums
{
	public static class SecurityOptionsExtensions
	{
		public static string Description(this SecurityOptions option)
		{
			var fi = option.GetType().GetField(option.ToString());
			if (fi == null)
			{
				return option.ToString();
			}
			var attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes != null && attributes.Length > 0)
			{
				return attributes[0].Description;
			}

			return option.ToString();
		}

		/// <summary>
		/// Matching is exact and case-sensitive; "Touch ID/Face ID" gives Biometric, and any other
		/// text, including null or "pin", gives Unset.
		/// </summary>
		public static SecurityOptions FromString(this string value)
		{
			switch (value)
			{
				case "None":
					return SecurityOptions.None;
				case "PIN":
					return SecurityOptions.PIN;
				case "Touch ID/Face ID":
					return SecurityOptions.Biometric;
				default:
					return SecurityOptions.Unset;
			}
		}
	}
}
