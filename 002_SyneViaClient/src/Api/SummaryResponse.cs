using System.Collections.Generic;

namespace SyneVia.Client.Api;

/// <summary>
/// サマリーの戻り。使用量・容量上限・ゴミ箱の集計に加え、カテゴリ別の統計は Categories
/// 辞書で、サーバディスクの状態は ServerDisk で受ける。
/// </summary>
public sealed record SummaryResponse(
    long UsedBytes,
    long QuotaBytes,
    bool QuotaUnlimited,
    bool UploadSuspended,
    long TrashBytes,
    int TrashCount,
    Dictionary<string, CategoryStat> Categories,
    ServerDisk ServerDisk);
