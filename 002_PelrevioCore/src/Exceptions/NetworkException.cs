/*
 * Signals that no network is available, optionally adding detail after a colon.
 */
using System;

namespace Pelrevio.Core.Exceptions
{
	public class NetworkException : Exception
	{
		public NetworkException() : base("No network available")
		{
		}
		public NetworkException(string message) : base("No network available: " + message)
		{
		}
	}
}
