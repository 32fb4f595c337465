using SyneVia.Core.Services;

namespace SyneVia.Core.Models;
