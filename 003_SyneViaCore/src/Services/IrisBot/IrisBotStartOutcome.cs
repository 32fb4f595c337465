/*
 * Outcomes of starting the bot process, separating already running, missing configuration, missing
 * token or missing Python from a general failure.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services.IrisBot;

public enum IrisBotStartOutcome
{
    Started,
    AlreadyRunning,
    NotConfigured,
    NeedsToken,
    PythonMissing,
    Failed,
}
