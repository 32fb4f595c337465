namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// クォータ集計応答
/// ({ usedBytes, quotaBytes, quotaUnlimited, uploadSuspended, trashBytes, trashCount, categories, serverDisk })。
///
/// <c>ServerDisk</c> は任意フィールドで、省略時は <see langword="null"/>。
/// </summary>
internal sealed record ApiV1SummaryResponse(
    /// <summary>使用バイト。</summary>
    long UsedBytes,

    /// <summary>クォータ上限バイト。</summary>
    long QuotaBytes,

    /// <summary>クォータ上限無制限なら <see langword="true"/>。</summary>
    bool QuotaUnlimited,

    /// <summary>アップロード抑止中なら <see langword="true"/>。</summary>
    bool UploadSuspended,

    /// <summary>ごみ箱使用バイト。</summary>
    long TrashBytes,

    /// <summary>ごみ箱件数。</summary>
    int TrashCount,

    /// <summary>
    /// 分類別の使用量 (キー = 分類名)。
    /// </summary>
    Dictionary<string, ApiV1CategoryStat> Categories,

    /// <summary>
    /// サーバ OS ディスクの空き・総量。省略時は <see langword="null"/>。
    /// </summary>
    ApiV1ServerDiskDto? ServerDisk = null);

/// <summary>分類別の使用バイト数と件数。</summary>
internal sealed record ApiV1CategoryStat(long Bytes, int Count);

/// <summary>
/// サーバ OS ディスク (空き・総量) のサンプル。
/// </summary>
internal sealed record ApiV1ServerDiskDto(
    /// <summary>残量の水準。</summary>
    string Level,

    /// <summary>空きバイト。</summary>
    long FreeBytes,

    /// <summary>総量バイト。</summary>
    long TotalBytes);
