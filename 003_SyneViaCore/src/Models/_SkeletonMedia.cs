// TEMPORARY skeleton (music/valneno/irisbot helper replaces with real types, then deletes this file)
namespace SyneVia.Core.Models
{

}
namespace SyneVia.Core.Services.Valneno { public sealed class ValnenoService {} public sealed class ChatEntry {} public sealed class ValnenoReply {} public sealed class ValnenoMemory {} public sealed class ValnenoBrainSettings {} }
namespace SyneVia.Core.Services.IrisBot { public sealed class IrisBotRunner {} }
namespace SyneVia.Core.Services.Lan.ApiV1 { internal sealed class ApiV1ValnenoStoryDto {} }
