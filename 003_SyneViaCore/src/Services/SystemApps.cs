using System.IO.Compression;
using System.Security.Cryptography;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace SyneVia.Core.Services;
