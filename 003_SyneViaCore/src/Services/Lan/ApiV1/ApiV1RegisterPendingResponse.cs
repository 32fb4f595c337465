/*
 * Pairs a status string with a message string in one immutable record.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1RegisterPendingResponse(string Status, string Message);
