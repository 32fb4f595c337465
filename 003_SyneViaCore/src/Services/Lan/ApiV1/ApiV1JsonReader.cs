using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;
