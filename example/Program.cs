/*
 * Example boot host: it does the Moonlit boot host's part for SysatoRefitBootSetup, handing it
 * this program's services and its assembly's types, and maps endpoints that call the downstream
 * service through the registered Refit client and return what it returns.
 */
using System.Text.Json;
using Moonlit.Boot;
using Refit;
using Sysato.Refit;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
new SysatoRefitBootSetup().Setup(new ExampleBootSetupContext(builder.Services));

WebApplication app = builder.Build();
app.MapGet("/echo", (IEchoService echo, string? code, string? message, string? name) => echo.Get(code, message, name));
app.MapPost("/echo", (IEchoService echo, JsonElement body) => echo.Post(body));
app.Run();

[RefitClient("http://localhost:5001")]
public interface IEchoService
{
    [Get("/echo")]
    Task<JsonElement> Get(string? code, string? message, string? name);

    [Post("/echo")]
    Task<JsonElement> Post([Body] JsonElement body);
}

class ExampleBootSetupContext(IServiceCollection services) : IBootSetupContext
{
    public IServiceCollection Services => services;

    public void EachType(Action<Type> action)
    {
        foreach (Type type in typeof(ExampleBootSetupContext).Assembly.GetTypes()) action(type);
    }
}
