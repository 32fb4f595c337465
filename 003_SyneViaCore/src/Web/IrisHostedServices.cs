using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;
using SyneVia.Core.Services;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Web;
