using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;

namespace SyneVia.Core.Services;
