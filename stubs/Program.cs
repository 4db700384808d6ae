/*
 * Stand-in for a downstream back-end service, not a real one. Every answer is HTTP 200 with the
 * envelope {"code":…,"message":…,"data":…}; data echoes the request's Authorization header, query
 * values and JSON body. The query values code and message set the envelope's code and message;
 * without them the answer is a success.
 */
using System.Text.Json;

WebApplication app = WebApplication.CreateBuilder(args).Build();

app.Map("/{**path}", async (HttpRequest request) =>
{
    JsonElement? body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonElement>() : null;
    return Results.Json(new
    {
        code = int.TryParse(request.Query["code"], out int code) ? code : 200,
        message = request.Query["message"].FirstOrDefault() ?? "success",
        data = new
        {
            authorization = request.Headers.Authorization.ToString(),
            query = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString()),
            body
        }
    });
});

app.Run();
