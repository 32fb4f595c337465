using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Services;
using SyneVia.Core.Web;

namespace SyneVia.Core.Services.Lan.ApiV1;
