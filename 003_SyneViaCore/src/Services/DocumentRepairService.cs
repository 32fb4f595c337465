using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;
