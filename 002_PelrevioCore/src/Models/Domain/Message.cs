/*
 * Pairs a command name with an untyped payload object.
 */
namespace Pelrevio.Core.Models.Domain;

public class Message
{
	public string Command { get; set; }
	public object Data { get; set; }
}
