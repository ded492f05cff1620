using System;

namespace BrutalistickMP;

/// <summary>
/// Options a developer can pass to the game's command line.
///
///   --bmp-local=N                 — local slot number
///   --bmp-autotest=host           — host, join the test mission and start the wave
///   --bmp-autotest=solo           — like host, but without waiting for a connection
///   --bmp-autotest=client...      — join as a client and run the client tests
///   --bmp-enemytype=N             — enemy type for the test mission's wave
///   --bmp-probe                   — turns on the probe option
/// </summary>
internal static class DevOptions
{
    public static int LocalSlot { get; }
    public static string AutoTest { get; }
    public static int EnemyType { get; }
    public static bool Probe { get; }

    static DevOptions()
    {
        // Defaults to empty, which leaves the auto test disabled.
        AutoTest = "";
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            int value;
            // Values that don't parse are ignored, and the option keeps its default of 0; if an
            // option is given twice, the last one wins.
            if (arg.StartsWith("--bmp-local=") && int.TryParse(arg.AsSpan("--bmp-local=".Length), out value)) LocalSlot = value;
            else if (arg.StartsWith("--bmp-autotest=")) AutoTest = arg.Substring("--bmp-autotest=".Length);
            else if (arg.StartsWith("--bmp-enemytype=") && int.TryParse(arg.AsSpan("--bmp-enemytype=".Length), out value)) EnemyType = value;
            else if (arg == "--bmp-probe") Probe = true;
        }
    }
}
