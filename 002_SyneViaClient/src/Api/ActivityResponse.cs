/*
 * Describes one page of action history, where each entry has an action kind, optional details and
 * a timestamp.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

/// <summary>
/// 操作履歴 1 件。Action は操作の種別、Details は補足、CreatedAt は記録日時。
/// </summary>
public sealed record ActivityItem(string Action, string? Details, DateTime CreatedAt);

/// <summary>
/// Places the returned entries within the full history through Total, Offset, Limit and HasMore.
/// </summary>
public sealed record ActivityResponse(
    IReadOnlyList<ActivityItem> Items,
    int Total,
    int Offset,
    int Limit,
    bool HasMore);
