/*
 * Copies the incoming caller's authorization value onto each outgoing request, then passes the
 * request down the handler chain. The value comes from a delegate given at construction, which is
 * called once per request. A value with a space is split into scheme and parameter. On failure, a
 * cache entry keyed by the request host is removed and the error is rethrown.
 */
using System.Net;
using System.Net.Http.Headers;
using Sysato.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Refit;

namespace Moonlit.ServiceDiscovery.Abstractions;

public class SysatoRefitDelegatingHandler : DelegatingHandler
{
    private readonly Func<Task<StringValues?>>? _token;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<SysatoRefitDelegatingHandler> _logger;

    public SysatoRefitDelegatingHandler(ILoggerFactory loggerFactory, Func<Task<StringValues?>>? token = null)
    {
        _logger = loggerFactory.CreateLogger<SysatoRefitDelegatingHandler>();
        _token = token;
        _memoryCache = new MemoryCache(new OptionsWrapper<MemoryCacheOptions>(new MemoryCacheOptions()));
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // service
        Uri uri = request.RequestUri!;
        string cacheKey = $"service_consul_url_{uri.Host}";

        // A null delegate throws inside the try, so that case also goes through the catch below.
        try
        {
            //token
            if (_token == null) throw new ArgumentNullException(nameof(_token));
            StringValues? stringValues = await _token();
            // Null or empty values leave the request without an Authorization header. A missing
            // incoming header yields empty values, so it is skipped too.
            if (!Equals(stringValues, null) && stringValues.ToString() != "")
            {
                string authorizationValue = stringValues.Value!;
                // 如果值匹配格式 Scheme Params，那么将其拆开
                if (authorizationValue.Split(" ").Length > 1)
                {
                    // The value is split on a space: "Bearer abc" becomes scheme Bearer with
                    // parameter abc. A value with no space, such as "abc", is used whole as the
                    // scheme.
                    request.Headers.Authorization =
                        new AuthenticationHeaderValue(authorizationValue.Split(" ")[0], authorizationValue.Split(" ")[1]);
                }
                else
                {
                    // 否则直接赋值
                    request.Headers.Authorization = new AuthenticationHeaderValue(authorizationValue);
                }
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            //把缓存删掉了 如果报错
            _memoryCache.Remove(cacheKey);
            throw;
        }
        finally
        {
            // This runs after success and after failure, so the request always ends with the URI
            // it had on entry.
            request.RequestUri = uri;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // The factory disposes the handler when its pipeline expires; the cache goes with it.
        if (disposing) _memoryCache.Dispose();
        base.Dispose(disposing);
    }
}
