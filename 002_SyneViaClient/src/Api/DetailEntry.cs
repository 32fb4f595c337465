/*
 * One detail row, with both the label and the value held as plain strings.
 */
namespace SyneVia.Client.Api;

public sealed record DetailEntry(string Label, string Value);
