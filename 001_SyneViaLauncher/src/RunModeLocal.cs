/*
 * Defines the two run modes a copy of the application can use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVia.Launcher
{
    /// <summary>
    /// Writes "Portable" or "Installed" instead of 0 or 1; reading still accepts numbers.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RunModeLocal { Portable, Installed }
}
