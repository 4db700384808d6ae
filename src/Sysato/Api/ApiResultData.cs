/*
 * The fields of the service result envelope, {"code":…,"message":…,"data":…}, without its data.
 * The codes follow HTTP's numbers.
 */
using System.Text.Json.Serialization;

namespace Sysato.Api;

public class ApiResultData
{
    public const int CodeSuccess = 200;
    public const int CodeInternalServerError = 500;

    [JsonPropertyName("code")]
    public int Code { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
