/*
 * Three-valued token check result that keeps Unknown separate from Invalid.
 */
using System.IO.Compression;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services.IrisBot;

public enum DiscordTokenCheck
{
    Valid,
    Invalid,
    Unknown,
}
