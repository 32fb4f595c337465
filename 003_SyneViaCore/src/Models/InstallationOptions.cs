/*
 * Choices for provisioning a new installation with InstallationInitializer: the data, storage and
 * backup folders, the administrator account and its quota, the server name and the HTTPS port.
 */
namespace SyneVia.Core.Models;

public sealed class InstallationOptions
{
    public string DataDir { get; set; } = string.Empty;
    public string StorageDir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public string AdminUser { get; set; } = "admin";
    /// <summary>Bytes; zero or less means unlimited.</summary>
    public long AdminQuota { get; set; }
    public string ServerName { get; set; } = "SYNEVIA";
    public int HttpsPort { get; set; } = 8443;
}
