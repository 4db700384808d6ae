/*
 * Tests of the Refit clients that SysatoRefitBootSetup registers, called as the program joins
 * them: a service collection, a boot context over the test types, and a primary handler that
 * records each request and answers with an envelope.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Moonlit;
using Moonlit.Boot;
using Refit;
using Xunit;

namespace Sysato.Refit.Tests;

/// <summary>
/// Each test builds a service collection, runs SysatoRefitBootSetup over a context that offers
/// three test types, then swaps every named client's primary handler for one that records the
/// request and its body and either answers HTTP 200 with a chosen envelope or throws a chosen
/// failure. The test then resolves IItemService, makes one call, and checks the recorded request,
/// the returned value or the thrown exception.
/// </summary>
public record Item(string Name);

[RefitClient("http://downstream.test/api/")]
public interface IItemService
{
    [Get("/items")]
    Task<Item> Get(string name);

    [Post("/items")]
    Task<Item> Post([Body] Item item);
}

/// <summary>
/// This interface has no RefitClient attribute, and the first test expects it to stay unregistered
/// even though the boot context offers it.
/// </summary>
public interface IUnmarkedService
{
    [Get("/items")]
    Task<Item> Get();
}

public class SysatoRefitBootSetupTests
{
    /// <summary>
    /// A success envelope whose data {"name":"moon"} should come back as Item("moon").
    /// </summary>
    private const string Success = """{"code":200,"message":"ok","data":{"name":"moon"}}""";

    /// <summary>
    /// The handler sets these on each send; they stay null until a request goes out, which is why
    /// the assertions use the null-forgiving operator.
    /// </summary>
    private HttpRequestMessage? _request;
    private string? _body;

    private class TestBootSetupContext(IServiceCollection services) : IBootSetupContext
    {
        public IServiceCollection Services => services;

        /// <summary>
        /// Only these three types are scanned: one record, one marked interface and one unmarked
        /// interface.
        /// </summary>
        public void EachType(Action<Type> action)
        {
            action(typeof(Item));
            action(typeof(IItemService));
            action(typeof(IUnmarkedService));
        }
    }

    private class AnsweringHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => answer(request);
    }

    /// <summary>
    /// The accessor is registered only when given, so tests can check behaviour both with and
    /// without an incoming HTTP context.
    /// </summary>
    private ServiceProvider Boot(string envelope, IHttpContextAccessor? accessor = null, Exception? failure = null)
    {
        var services = new ServiceCollection().AddLogging();
        if (accessor != null) services.AddSingleton(accessor);
        new SysatoRefitBootSetup().Setup(new TestBootSetupContext(services));
        // Runs after the clients' own handler setup, so the recording handler is the primary one.
        services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b =>
            b.PrimaryHandler = new AnsweringHandler(async request =>
            {
                _request = request;
                // The body is read as text here so the JSON test can compare the exact string that
                // was sent.
                _body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
                // The failure is thrown only after recording, so the request is still captured.
                if (failure != null) throw failure;
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(envelope) };
            })));
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task RegistersMarkedInterfacesWithTheirBaseAddress()
    {
        using ServiceProvider provider = Boot(Success);

        await provider.GetRequiredService<IItemService>().Get("moon");

        Assert.StartsWith("http://downstream.test/api/items", _request!.RequestUri!.ToString());
        Assert.Null(provider.GetService<IUnmarkedService>());
    }

    [Fact]
    public async Task SuccessEnvelopeGivesItsDataAlone()
    {
        using ServiceProvider provider = Boot(Success);

        Item item = await provider.GetRequiredService<IItemService>().Get("moon");

        Assert.Equal(new Item("moon"), item);
    }

    [Theory]
    [InlineData(500, typeof(MoonlitFaultException))]
    [InlineData(400, typeof(MoonlitValidationException))]
    public async Task ErrorCodesRaiseMoonlitExceptionsWithTheMessage(int code, Type exceptionType)
    {
        using ServiceProvider provider = Boot($$"""{"code":{{code}},"message":"went wrong","data":null}""");

        // Refit is expected to wrap the envelope's exception: code 500 gives MoonlitFaultException
        // and code 400 gives MoonlitValidationException, each carrying "went wrong".
        var exception = await Assert.ThrowsAsync<ApiException>(() => provider.GetRequiredService<IItemService>().Get("moon"));

        Assert.IsType(exceptionType, exception.InnerException);
        Assert.Equal("went wrong", exception.InnerException!.Message);
    }

    [Fact]
    public async Task RequestBodyIsWrittenAsJson()
    {
        using ServiceProvider provider = Boot(Success);

        await provider.GetRequiredService<IItemService>().Post(new Item("moon"));

        Assert.Equal("""{"name":"moon"}""", _body);
    }

    [Theory]
    [InlineData("Bearer abc", "Bearer", "abc")]
    [InlineData("abc", "abc", null)]
    [InlineData(null, null, null)]
    public async Task IncomingAuthorizationIsForwarded(string? incoming, string? scheme, string? parameter)
    {
        var context = new DefaultHttpContext();
        if (incoming != null) context.Request.Headers.Authorization = incoming;
        using ServiceProvider provider = Boot(Success, new HttpContextAccessor { HttpContext = context });

        await provider.GetRequiredService<IItemService>().Get("moon");

        Assert.Equal(scheme, _request!.Headers.Authorization?.Scheme);
        Assert.Equal(parameter, _request.Headers.Authorization?.Parameter);
    }

    [Fact]
    public async Task NoAuthorizationWithoutAnHttpContextAccessor()
    {
        using ServiceProvider provider = Boot(Success);

        await provider.GetRequiredService<IItemService>().Get("moon");

        // With no accessor registered, no Authorization header should be added.
        Assert.Null(_request!.Headers.Authorization);
    }

    [Fact]
    public async Task FailedSendIsRethrownToTheCaller()
    {
        var refused = new HttpRequestException("Connection refused");
        using ServiceProvider provider = Boot(Success, failure: refused);

        // A failed send should surface as ApiRequestException wrapping the very same
        // HttpRequestException.
        var exception = await Assert.ThrowsAsync<ApiRequestException>(() => provider.GetRequiredService<IItemService>().Get("moon"));

        Assert.Same(refused, exception.InnerException);
    }
}
