using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;
