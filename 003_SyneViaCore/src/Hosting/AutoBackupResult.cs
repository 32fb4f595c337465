/*
 * Lists the three outcomes of an automatic backup attempt: not due, succeeded or failed.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Hosting;

public enum AutoBackupResult
{
    NotDue,
    Succeeded,
    Failed,
}
