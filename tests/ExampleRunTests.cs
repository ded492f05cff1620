/*
 * Runs the example program as real players would. Each Player starts Example.dll under dotnet in a
 * new temporary folder, with its own arguments or environment, and gathers its standard output and
 * error into one list as lines arrive. Input reaches a player as lines written to its standard
 * input, which is how keys such as F7 and the quit command are sent. Each test polls the logs with
 * Until until the lines that end its scenario appear or time runs out, then quits the players and
 * checks the logs with regular expressions. A timeout therefore shows up as a failed Saw or
 * Assert, not inside Until.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace BrutalistickMP.Tests;

/// <summary>
/// Two players as a user runs them: two example processes, each the mod in its own copy of the
/// game, the host and the client playing the autotest, judged from what they print.
/// </summary>
public sealed class ExampleRunTests
{
    /// <summary>One running example, in a folder of its own, its output kept as it comes.</summary>
    private sealed class Player : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Standard output and error lines together, in arrival order; the read handlers run on
        /// other threads, so every access locks the list.
        /// </summary>
        private readonly List<string> _lines = new();

        public Player(params string[] args) : this(new Dictionary<string, string>(), args) { }

        public Player(Dictionary<string, string> environment, params string[] args)
        {
            // A fresh folder per player keeps the two copies' UserData apart; it is also the
            // process's working directory.
            var dir = Folder = Directory.CreateTempSubdirectory("bmp-").FullName;
            // Uses the host named by DOTNET_HOST_PATH when that is set, otherwise whichever dotnet
            // is found on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Given variables replace inherited ones of the same name; the rest of the test's
            // environment is passed on.
            foreach (var (name, value) in environment) start.Environment[name] = value;
            // The program path comes first, so dotnet runs Example.dll from the test's output
            // folder and passes the remaining arguments to it.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            // A null Data marks the end of the stream and is not stored.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            // Reading asynchronously keeps both pipes drained, so the child does not stall on a
            // full output buffer while the test sleeps in Until.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>The game's folder, where its UserData is.</summary>
        public string Folder { get; }

        /// <summary>
        /// Joined with newlines, so a pattern can span lines, as the panel checks of a Role line
        /// and the line after it do; each call copies everything printed so far.
        /// </summary>
        public string Log { get { lock (_lines) return string.Join("\n", _lines); } }

        public bool Has(string pattern) => Regex.IsMatch(Log, pattern);
        public int Count(string pattern) => Regex.Matches(Log, pattern).Count;
        /// <summary>
        /// Yields group 1 of every match as an int; for the pattern Kills (\d+) and the line Kills
        /// 3 it gives 3.
        /// </summary>
        public IEnumerable<int> Numbers(string pattern) => Regex.Matches(Log, pattern).Select(m => int.Parse(m.Groups[1].Value));

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        public void Quit()
        {
            Type("quit");
            // Gives the program 15 seconds to exit on its own, then kills it together with its
            // child processes.
            if (!_process.WaitForExit(15000)) _process.Kill(true);
        }

        public void Dispose()
        {
            // Reached with the process still running when a test fails before Quit.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }

    /// <summary>
    /// Checks every quarter second until the condition holds or the deadline passes. It never fails
    /// by itself: 150 seconds allows about 600 checks, and then the asserts report what is missing.
    /// </summary>
    private static void Until(Func<bool> done, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(250);
    }

    private static void Saw(Player p, string pattern, string what)
        => Assert.True(p.Has(pattern), $"{what}: no '{pattern}' in\n{p.Log[Math.Max(0, p.Log.Length - 6000)..]}");

    [Fact]
    public void HostAndClient_PlayTheAutotestThrough()
    {
        using var host = new Player("--bmp-local=1", "--bmp-autotest=host", "--bmp-probe");
        using var client = new Player("--bmp-local=2", "--bmp-autotest=client", "--bmp-probe");
        // Waits up to 150 seconds for three lines: one from the release, one from the slice count
        // and one from the pistol handover.
        Until(() => client.Has("letting go of the enemy") && client.Has("moving 'Elbow' pieces") && host.Has("now belongs to 1002"), 150);
        // The client quits first so the host can print the leave toast checked below; the host
        // quits after that.
        client.Quit();
        Until(() => host.Has("Toast: Local2 left"), 10);
        host.Quit();

        Saw(client, "Toast: Joined Local1's game", "the client joins");
        Saw(host, "Toast: Local2 left", "the host hears the client leave");
        foreach (var p in new[] { host, client })
        {
            Saw(p, "Scene loaded: MainHub", "both go to the hub");
            Saw(p, "Scene loaded: Farmland", "both go into the test mission");
            // No line in either log may contain [ERROR] or threw.
            Assert.DoesNotMatch(@"\[ERROR\]|threw", p.Log);
        }
        Saw(host, @"\[autotest\] starting the wave", "the wave starts");

        // The host's enemies are shown on the client as puppets built the same, moving with the host's.
        Assert.Equal(host.Count(@"Sharing enemy \d+"), client.Count(@"Showing host enemy \d+ \(\d+ bodies\)"));
        Assert.Equal(client.Count("Showing host enemy"), client.Count("matches the host's enemy part for part"));
        Assert.DoesNotMatch("looking different|but ours came out", client.Log);
        // At least one puppet must report a positive snapshot count.
        Assert.Contains(client.Numbers(@"puppet \d+: snapshots=(\d+)"), n => n > 0);

        // Head shots on puppets kill the host's enemies, and the kill counter follows on the client.
        Saw(client, @"\[autotest\] shooting 'BMP host enemy \d+' in the head", "the client shoots");
        Saw(host, @"friend's bullet Hit on enemy", "the host takes the client's bullet");
        // Max throws if the host never printed a kill count, which fails the test at this line.
        var kills = host.Numbers(@"'KillBoard': Kills (\d+)").Max();
        Assert.True(kills > 0);
        // The client's counter must have shown some kills, but never more than the host's highest
        // count.
        Assert.Contains(client.Numbers(@"'KillBoard': Kills (\d+)"), n => n > 0 && n <= kills);

        // The pistol is shared, fired with the shots replayed on the client, dropped and taken over.
        Saw(host, @"Sharing item \d+ '9mmPistol'", "the host shares the pistol");
        Assert.Equal(4, host.Count(@"\[autotest\] firing the pistol"));
        Saw(client, @"1001 fired item \d+", "the client replays a shot");
        Saw(client, @"\[sound\] '9mm shot' from '9mmPistol'", "the client hears it");
        Saw(client, @"picking up our copy of '9mmPistol': True", "the client takes its copy");
        Saw(host, @"item \d+ now belongs to 1002", "the host gives the pistol up");

        // The host's slice is repeated on the client.
        Saw(host, @"\[autotest\] slicing", "the host slices");
        Saw(client, @"repeated a slice of enemy \d+ at 'Elbow_R'", "the client repeats it");
        Assert.Contains(client.Numbers(@"moving 'Elbow' pieces in the level after the slice: (\d+)"), n => n > 0);

        // The client's shot at the host's avatar hurts the host.
        Saw(client, "shooting the host's body: hit", "the client hits the host");
        Saw(host, @"1002 hit us \(Bullet\) for \d+", "the host is hit");
        Assert.Contains(host.Numbers(@"'HealthDisplay': Health (\d+)"), n => n < 100);

        // The requested enemy is made by the host, beside its wave, and shown on the client.
        Saw(client, "asking the host to spawn a 'Handgun' enemy", "the client asks for an enemy");
        // Shared enemies must be one more than the host's InstantiateEnemy lines. With three made
        // for the wave, four are shared; the extra one is the client's request.
        Assert.Equal(host.Count(@"InstantiateEnemy\(\d+\)") + 1, host.Count(@"Sharing enemy \d+"));

        // The client's hand carries one of the host's enemies, then lets go.
        Saw(client, @"grabbing host enemy 'BMP host enemy \d+' by '\w+': True", "the client grabs");
        Saw(host, @"friend 1002 grabbed enemy \d+ by", "the host carries it");
        Saw(client, @"let go of host enemy \d+", "the client lets go");
    }

    [Fact]
    public void AClientBaitingTheEnemies_IsHurtByTheirBlows()
    {
        using var host = new Player("--bmp-local=1", "--bmp-autotest=host", "--bmp-probe");
        // This client runs without --bmp-probe. The test waits until the client's health drops
        // below 100 and does not wait for the host to report the leave.
        using var client = new Player("--bmp-local=2", "--bmp-autotest=client-bait");
        Until(() => client.Numbers(@"'HealthDisplay': Health (\d+)").Any(n => n < 100), 150);
        client.Quit();
        host.Quit();

        Saw(host, "Enemies can now target Local2", "the host keeps a body for the client");
        Saw(host, @"'\w+\(Clone\)' now goes after Local2", "the host's enemies go after the client's body");
        Saw(host, @"\[autotest\] starting the wave", "the wave starts");
        Assert.Contains(client.Numbers(@"'HealthDisplay': Health (\d+)"), n => n < 100);
        Assert.DoesNotMatch(@"\[ERROR\]|threw", host.Log + client.Log);
    }

    /// <summary>
    /// A fake Steam identity for one player, passed through environment variables; the friend is
    /// written as id=name.
    /// </summary>
    private static Dictionary<string, string> SteamUser(string id, string name, string friend) => new()
    {
        ["BMP_STEAM_ID"] = id,
        ["BMP_STEAM_NAME"] = name,
        ["BMP_STEAM_FRIENDS"] = friend,
    };

    [Fact]
    public void OverSteam_F7Hosts_AFriendJoinsByItself_AndF8Leaves()
    {
        using var host = new Player(SteamUser("76561198000000001", "Alice", "76561198000000002=Bob"));
        using var client = new Player(SteamUser("76561198000000002", "Bob", "76561198000000001=Alice"));
        // F7 is typed only once the host reports Steam ready.
        Until(() => host.Has("Steam ready: Alice"), 30);
        host.Type("F7");
        // Both panels must list the other player, with a round trip in ms, on the line after the
        // role.
        Until(() => client.Has(@"Role: Client on Alice\n  Alice \d+ ms") && host.Has(@"Role: Host\n  Bob \d+ ms"), 30);
        host.Type("F10");
        Until(() => host.Has("Toast: Echo test on"), 15);
        // The second F10 turns the echo off again, and F9 then hides the host's panel.
        host.Type("F10");
        host.Type("F9");
        Until(() => host.Has("panel hidden"), 15);
        // F8 on the client leaves the session, which the host must report.
        client.Type("F8");
        Until(() => host.Has("Toast: Bob left"), 15);
        client.Quit();
        host.Quit();

        Saw(host, "Toast: Hosting", "F7 hosts");
        Saw(client, "Toast: Joined Alice's game", "the friend joins by itself");
        Saw(client, @"Role: Client on Alice\n  Alice \d+ ms", "the friend's panel shows the host and the round trip");
        Saw(host, @"Role: Host\n  Bob \d+ ms", "the host's panel shows the friend");
        Saw(client, "Toast: Left multiplayer", "F8 leaves");
        Saw(host, "Toast: Bob left", "the host hears it");
        Saw(host, "world text 'NameTag': Echo \\(you\\)", "F10 puts the echo copy in front of the host");
        Saw(host, "Toast: Echo test off", "F10 again takes it away");
        // Hiding the panel with F9 must be saved as ShowOverlay = false in the host's own
        // MelonPreferences.cfg.
        Assert.Contains("ShowOverlay = false", File.ReadAllText(Path.Combine(host.Folder, "UserData", "MelonPreferences.cfg")));
    }
}
