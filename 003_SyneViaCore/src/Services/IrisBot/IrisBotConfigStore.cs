/*
 * Bit flags for bot services and the two bot roles. All covers Messages, Music and Minecraft
 * (1+2+4=7) but not Control; Everything adds Control (8) to give 15.
 */
using System.IO.Compression;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services.IrisBot;

[Flags]
public enum IrisBotServices
{
    None = 0,
    Messages = 1 << 0,
    Music = 1 << 1,
    Minecraft = 1 << 2,
    All = Messages | Music | Minecraft,
    Control = 1 << 3,
    Everything = All | Control,
}

public enum IrisBotRole
{
    Operator,
    Administrator,
}
