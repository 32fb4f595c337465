namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// ファイル一覧 (FS 閲覧) API の応答型。
///
/// サーバ内部の型は絶対パス / 提供側独自フィールドを含むため wire には流さず、
/// 一覧描画に必要な相対パス準拠の値のみを返す。
/// </summary>
internal sealed record ApiV1FileListResponse(
    /// <summary>
    /// 共有ルートからの相対パス。
    /// </summary>
    string CurrentPath,

    /// <summary>パンくず。提供側が組み立てて渡す。</summary>
    IReadOnlyList<ApiV1Breadcrumb> Breadcrumbs,

    /// <summary>
    /// 現在ページに属する項目のみ (<c>offset</c>/<c>limit</c> でスライスされたページ)。
    /// </summary>
    IReadOnlyList<ApiV1FileItem> Items,

    /// <summary>このディレクトリ直下の総件数 (ページング前)。</summary>
    int Total,

    /// <summary>スライス開始位置。</summary>
    int Offset,

    /// <summary>スライス要求件数。</summary>
    int Limit,

    /// <summary>次ページが残っているか。</summary>
    bool HasMore);
