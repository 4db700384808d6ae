/*
 * What the boot host hands to each setup step: the service collection being built, and the types
 * that the boot scanned.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Moonlit.Boot;

public interface IBootSetupContext
{
    IServiceCollection Services { get; }

    /// <summary>
    /// Calls the action once for each type that the boot scanned.
    /// </summary>
    void EachType(Action<Type> action);
}
