namespace SyneVia.Core.Services.Lan.ApiV1;
