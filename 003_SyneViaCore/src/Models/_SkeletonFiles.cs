// TEMPORARY skeleton (files helper replaces with real types, then deletes this file)
namespace SyneVia.Core.Models
{
public sealed class StorageItem {} public sealed class TrashItem {} public sealed class FileMetadata {} public sealed class DirectoryListing {}
public sealed class ActivityEntry {} public sealed class StorageStats {} public sealed class StorageValidation {} public sealed class FileOrigin {}
}
namespace SyneVia.Core.Services { public sealed class FileDetailsService {} public sealed class GuestLinkService {} public sealed class GuestLink {} }
