/*
 * Raised when a downstream service answers with any other non-success code; carries the
 * envelope's message.
 */
namespace Moonlit;

public class MoonlitValidationException : Exception
{
    public MoonlitValidationException(string message) : base(message)
    {
    }
}
