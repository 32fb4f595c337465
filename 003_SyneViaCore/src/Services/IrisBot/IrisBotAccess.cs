/*
 * Access check for Iris Bot used by the web login and profile answers: an account has access when
 * it has a row in iris_bot_access, whatever services are stored there.
 */
namespace SyneVia.Core.Services.IrisBot;

public static class IrisBotAccess
{
    public static bool HasAccess(this IrisBotService irisBot, Guid userId) => irisBot.GetServices(userId) is not null;
}
