using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;
using ProcessCommand = SyneVia.Core.Services.ProcessCommand;

namespace SyneVia.Core.Services;
