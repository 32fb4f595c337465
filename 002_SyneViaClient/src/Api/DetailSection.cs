/*
 * Groups detail entries under one title, shown as one section.
 */
namespace SyneVia.Client.Api;

public sealed record DetailSection(
    string Title,
    IReadOnlyList<DetailEntry> Entries);
