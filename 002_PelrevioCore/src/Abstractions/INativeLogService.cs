/*
 * Platform log contract with debug, error, info and warning methods, each taking a tag and a
 * message.
 */
namespace Pelrevio.Core.Abstractions;

public interface INativeLogService
{
    void Debug(string tag, string message);
    void Error(string tag, string message);
    void Info(string tag, string message);
    void Warning(string tag, string message);
}
