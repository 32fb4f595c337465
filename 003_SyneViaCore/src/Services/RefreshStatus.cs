/*
 * Three outcomes of a refresh check: Ok, Invalid or ReuseDetected, with Ok as the default.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public enum RefreshStatus { Ok, Invalid, ReuseDetected }
