/*
 * Declares the health-check response: status, API version and timestamp.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1HealthResponse(string Status, string ApiVersion, DateTime Timestamp);
