/*
 * Marks an interface for registration as a typed HTTP client; ServiceName becomes its base
 * address.
 */
namespace Sysato.Refit;

/// <summary>
/// Refit client attribute
/// </summary>
[AttributeUsage(AttributeTargets.Interface)]
public class RefitClientAttribute : Attribute
{
    public string ServiceName { get; }

    public RefitClientAttribute(string serviceName)
    {
        ServiceName = serviceName;
    }
}
