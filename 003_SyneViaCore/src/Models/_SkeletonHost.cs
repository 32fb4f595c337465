// TEMPORARY skeleton (host work replaces with real types, then deletes this file)
namespace SyneVia.Core.Models
{
public sealed class ServerStatus {} public sealed class ProgressReport {} public sealed class InstallationOptions {}
}
namespace SyneVia.Core.Services { public sealed class BackupService {} }
namespace SyneVia.Core.Hosting { public sealed class CoreHostLock {} public sealed class CoreHostAdapters {} }
