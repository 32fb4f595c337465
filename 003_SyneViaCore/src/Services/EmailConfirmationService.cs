using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;

namespace SyneVia.Core.Services;
