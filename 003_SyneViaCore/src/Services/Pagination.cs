using System.Collections.Concurrent;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;
using CoreEventSource = SyneVia.Core.Models.EventSource;

namespace SyneVia.Core.Services;
