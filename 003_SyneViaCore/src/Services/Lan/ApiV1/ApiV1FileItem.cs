namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// 一覧ページ内の単一ファイル/フォルダ項目。
///
/// wire に絶対パスも提供側内部フィールドも出さないよう、公開面となるフィールドだけを定義する。
/// <c>IsFavorite</c> は省略時 <see langword="false"/>。
/// </summary>
internal sealed record ApiV1FileItem(
    /// <summary>表示名 (ファイル名/フォルダ名。パス形式ではない)。</summary>
    string Name,

    /// <summary>共有ルートからの相対パス (絶対パスではない)。</summary>
    string Path,

    /// <summary>フォルダなら <see langword="true"/>。</summary>
    bool IsDirectory,

    /// <summary>バイト数。</summary>
    long Size,

    /// <summary>分類。</summary>
    string Category,

    /// <summary>MIME タイプ。</summary>
    string? Mime,

    /// <summary>更新日時。</summary>
    DateTime ModifiedAt,

    /// <summary>サムネイルを持つか。</summary>
    bool HasThumbnail,

    /// <summary>
    /// サーバ算出の安定 ID (当面は内容ハッシュ SHA-256)。
    /// </summary>
    string? Sha256,

    /// <summary>お気に入り状態。</summary>
    bool IsFavorite = false);
