/*
 * Abstracts the directories the app uses on each platform, plus an IsWindows check.
 */
namespace SyneVia.Core.Platform;

public interface IPlatformPaths
{
    string GetDataDirectory();
    string GetConfigDirectory();
    string GetCertificateDirectory();
    string GetDefaultStorageRoot();
    string GetAppDirectory();
    bool IsWindows { get; }
}
