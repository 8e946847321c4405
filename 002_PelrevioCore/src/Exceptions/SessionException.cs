/*
 * Session failure whose message, when given, gets the "Session error: " prefix.
 */
using System;

namespace Pelrevio.Core.Exceptions
{
	public class SessionException : Exception
	{
		const string MSG = "Session error: ";
		public SessionException()
		{
		}

		public SessionException(string message) : base(MSG + message)
		{
		}
	}
}
