/*
 * Whether Valneno is awake, as last told by the server, shared by the page, the chat and the
 * desktop bubble. Set raises Changed only when the value really changes.
 */
namespace SyneVia.Client.Services;

public static class ValnenoPower
{
    public static bool Awake { get; private set; } = true;

    public static event Action<bool>? Changed;

    public static void Set(bool awake)
    {
        if (Awake == awake) return;
        Awake = awake;
        Changed?.Invoke(awake);
    }
}
