/*
 * A setup step that the boot host calls once at startup, handing it the boot context.
 */
namespace Moonlit.Boot;

public interface IApplicationSetup
{
    void Setup(IBootSetupContext context);
}
