/*
 * Wraps one OTP value, given to the constructor and kept in a public field.
 */
namespace Pelrevio.Core.Models.Request;


public class VerifyOTPRequest
{

	public string OTP;

	public VerifyOTPRequest(string otp) { OTP = otp; }
}
