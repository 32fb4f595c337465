using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using Microsoft.Win32;

namespace SyneVia.Core.Services;
