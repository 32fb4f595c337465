using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Models;
using SyneVia.Core.Services;
using SyneVia.Core.Web;
using System.Text.Json.Serialization;

namespace SyneVia.Core.Services.Lan.ApiV1;
