using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;
