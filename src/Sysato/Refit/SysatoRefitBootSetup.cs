/*
 * At startup, scans the types handed over by the boot context and registers a Refit client for
 * each interface that carries RefitClientAttribute. Each client gets three things: the
 * envelope-unwrapping serializer, a base address taken from the attribute, and a delegating
 * handler that forwards the current request's Authorization header.
 */
using System.Net;
using System.Reflection;
using Sysato.Refit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Moonlit.Boot;
using Moonlit.ServiceDiscovery.Abstractions;
using Refit;

namespace Sysato.Refit;

public class SysatoRefitBootSetup: IApplicationSetup
{
    public void Setup(IBootSetupContext context)
    {
        context.EachType(type =>
        {
            if(type.IsInterface)
            {
                RefitClientAttribute? clientAttribute = type.GetCustomAttribute<RefitClientAttribute>();

                if(clientAttribute != null)
                {
                    // ServiceName is parsed as the base address, so it must be an absolute URI or
                    // the Uri constructor throws when the client is configured. The handler
                    // pipeline is rebuilt every 10 seconds.
                    context.Services
                        .AddRefitClient(type, s => new RefitSettings(
                                new SysatoRefitHttpContentSerializer(
                                    s.GetService<ILoggerFactory>()!,new SystemTextJsonContentSerializer()
                                    )
                            ))
                        .ConfigureHttpClient((s, c) => c.BaseAddress = new Uri(clientAttribute.ServiceName))
                        .AddHttpMessageHandler(s =>
                        {
                            ILoggerFactory? loggerFactory = s.GetService<ILoggerFactory>();
                            // This default is kept when no IHttpContextAccessor is registered. It
                            // yields null, so the handler adds no Authorization header.
                            Func<Task<StringValues?>>? token = () => Task.FromResult((StringValues?)null);
                            IHttpContextAccessor? accessor = s.GetService<IHttpContextAccessor>();
                            if(accessor != null)
                            {
                                // 完整性未考虑，此处只是做最简单的示例
                                token = async () => {
                                    // Outside an HTTP request HttpContext is null, and this
                                    // returns null as well.
                                    return accessor.HttpContext?.Request?.Headers["Authorization"];
                                };
                            }

                            return new SysatoRefitDelegatingHandler(loggerFactory!, token);
                        })
                        .SetHandlerLifetime(TimeSpan.FromSeconds(10));
                }
            }
        });
    }
}
