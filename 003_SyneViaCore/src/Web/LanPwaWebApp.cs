using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SyneVia.Core.Configuration;
using SyneVia.Core.Services;

namespace SyneVia.Core.Web;
