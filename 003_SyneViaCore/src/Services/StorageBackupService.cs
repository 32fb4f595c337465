using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace SyneVia.Core.Services;
