using System.Net.Http.Headers;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Anthropic;
using Anthropic.Models.Messages;

namespace SyneVia.Core.Services.Valneno;
