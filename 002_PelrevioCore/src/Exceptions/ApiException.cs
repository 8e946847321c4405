/*
 * Carries an ErrorResponse from the API; Message shows that error's full message when one is set,
 * and the generic text otherwise.
 */
using System;
using Pelrevio.Core.Models.Response;

namespace Pelrevio.Core.Exceptions
{
	public class ApiException : Exception
	{
		public ApiException() : base("An API error has occurred.")
		{
		}
		
		public ApiException(ErrorResponse error) : this()
		{
			Error = error;
		}

		public ErrorResponse Error { get; set; }
		public override string Message => Error?.GetFullMessage() ?? base.Message;
	}
}
