namespace SyneVia.Core.Platform;
