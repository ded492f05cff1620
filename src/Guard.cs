using MelonLoader;

namespace BrutalistickMP;

// A mod bug must never take the player's game down. Every patch body runs
// through here; failures are logged and degrade to vanilla behavior.
internal static class Guard
{
    public static void Run(Action a, string where) { try { a(); } catch (Exception e) { MelonLogger.Error($"{where}: {e}"); } }

    public static bool Run(Func<bool> f, string where)
    {
        // On an exception a prefix gets true, so the original method still runs.
        try { return f(); } catch (Exception e) { MelonLogger.Error($"{where}: {e}"); return true; }    // true = vanilla
    }
}
