/*
 * Enumerates the two icon choices, Storage and Nucleo.
 */
using SyneVia.Core.Configuration;

namespace SyneVia.Core.Installation;

public enum IrisIcon
{
    Storage,
    Nucleo,
}
