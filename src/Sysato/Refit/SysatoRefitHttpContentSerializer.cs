/*
 * Wraps an inner Refit serializer. Request bodies and field names go straight to it, while
 * responses are read as a result envelope. The body is parsed once to read the envelope's code. On
 * success it is parsed again to pull out only the Data payload; other codes become exceptions that
 * carry the envelope's message.
 */
using System.Reflection;
using System.Text.Json;
using Sysato.Api;
using Microsoft.Extensions.Logging;
using Moonlit;
using Refit;

namespace Sysato.Refit;

public class SysatoRefitHttpContentSerializer : IHttpContentSerializer
{
    // https://github.com/reactiveui/refit
    // https://learn.microsoft.com/en-us/dotnet/api/microsoft.extensions.http.polly

    private readonly ILoggerFactory _loggerFactory;
    private readonly IHttpContentSerializer _inner;
    private readonly ILogger<SysatoRefitHttpContentSerializer> _logger;

    public SysatoRefitHttpContentSerializer(ILoggerFactory loggerFactory, IHttpContentSerializer inner)
    {
        _logger = loggerFactory.CreateLogger<SysatoRefitHttpContentSerializer>();
        _inner = inner;
    }

    /// <inheritdoc />
    public HttpContent ToHttpContent<T>(T item)
    {
        return _inner.ToHttpContent(item);
    }

    // 装饰者,重写反序列化，将完整结果改为只返回Data属性
    /// <inheritdoc />
    public async Task<T?> FromHttpContentAsync<T>(HttpContent content, CancellationToken cancellationToken = new CancellationToken())
    {
        // The body is read into a string once so it can be logged and then parsed twice.
        string json = await content.ReadAsStringAsync();
        _logger.LogDebug("parse json text \""+json+"\"");
        
        // This first pass reads only the envelope fields, whatever T is.
        var api = JsonSerializer.Deserialize<ApiResultData>(json);

        _logger.LogDebug($"parse json text api.Code = {api.Code}");
        if (api.Code == ApiResultData.CodeSuccess)
        {
            _logger.LogDebug("parse json text as "+typeof(T).FullName);

            // Camel-case naming lets the lowercase data field bind to the Data property of
            // ApiWrapper.
            var result = JsonSerializer.Deserialize<ApiWrapper<T>>(json, new JsonSerializerOptions()
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            return result.Data;
        }
        // Only the internal-server-error code maps to a fault. Every other non-success code is
        // raised as a validation failure.
        if (api.Code == ApiResultData.CodeInternalServerError)
        {
            throw new MoonlitFaultException(api.Message);
        }

        throw new MoonlitValidationException(api.Message);
    }

    /// <inheritdoc />
    public string GetFieldNameForProperty(PropertyInfo propertyInfo)
    {
        return _inner.GetFieldNameForProperty(propertyInfo);
    }
    
    /// <summary>
    /// Holds just Data, so the second parse drops the code, the message and any other envelope
    /// fields.
    /// </summary>
    class ApiWrapper<T>
    {
        public T Data { get; set; }
    }
}
