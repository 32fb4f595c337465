// TEMPORARY skeleton (accounts helper replaces with real types, then deletes this file)
namespace SyneVia.Core.Models
{
public sealed class User {} public sealed class LanSession {} public sealed class AuthResult {} public sealed class AuthOperationResult {}
public sealed class UserRequest {} public sealed class Invitation {} public sealed class InvitationCreated {} public sealed class EmailMessage {}
}
namespace SyneVia.Core.Services { public sealed class UserService {} }
