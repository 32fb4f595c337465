/*
 * Three outcomes of a guest password check, with Ok as the default value.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public enum GuestPasswordResult { Ok, Wrong, Locked }
