using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;
