/*
 * Fixed values for version 1 of the local API: version strings, header names, limits on body size,
 * JSON depth and URL length, and per-minute rate limits. MaxJsonBodyBytes is 1,048,576 bytes,
 * exactly 1 MiB, and BearerPrefix keeps its trailing space.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal static class ApiV1Constants
{
    public const string ApiVersion = "v1";
    public const string ResponseApiVersion = "1";
    public const string CorrelationIdHeader = "X-Correlation-Id";
    public const string ApiVersionHeader = "X-Iris-Api-Version";
    public const long MaxJsonBodyBytes = 1_048_576;
    public const int MaxJsonDepth = 32;
    public const int MaxUrlLength = 8192;
    public const int HealthRateLimitPerMinute = 120;
    public const int ServerInfoRateLimitPerMinute = 60;
    public const int LoginRateLimitPerMinute = 10;
    public const int RegisterRateLimitPerMinute = 5;
    public const int RefreshRateLimitPerMinute = 30;
    public const string BearerPrefix = "Bearer ";
}
