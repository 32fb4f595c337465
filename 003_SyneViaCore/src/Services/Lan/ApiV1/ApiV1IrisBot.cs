/*
 * Immutable reply records for the assistant bot's status, start and stop calls; the status record
 * nests the last-result record.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1IrisBotLastResult(
    bool Ok,
    string Message);

internal sealed record ApiV1IrisBotStatus(
    bool Configured,
    bool Online,
    bool Starting,
    string Progress,
    ApiV1IrisBotLastResult LastResult,
    bool CanControl,
    IReadOnlyList<string> Services);

internal sealed record ApiV1IrisBotStartResponse(
    bool Starting,
    bool AlreadyStarting);

internal sealed record ApiV1IrisBotStopResponse(bool Stopped);
