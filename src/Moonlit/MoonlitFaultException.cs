/*
 * Raised when a downstream service answers with the internal-server-error code; carries the
 * envelope's message.
 */
namespace Moonlit;

public class MoonlitFaultException : Exception
{
    public MoonlitFaultException(string message) : base(message)
    {
    }
}
