using System.IO.Compression;
using SyneVia.Core.Configuration;

namespace SyneVia.Core.Services.IrisBot;
