using System.Collections.Concurrent;
using SyneVia.Core.Configuration;
using Microsoft.AspNetCore.Http;
using SyneVia.Core.Web;

namespace SyneVia.Core.Services.Lan.ApiV1;
