// Plays MelonLoader's part, and no more: loads the mod that MelonInfo names, applies its Harmony
// patches and calls its lifecycle while the stand-in game runs frame by frame. Standard input is
// the player's hands: a key name (F7 to F10) presses that key for a frame, a few words press the
// game's own menu buttons, and one pulls the spawn gun's trigger.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2Cpp;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

const double FrameTime = 1.0 / 50;
var keys = new Dictionary<string, int> { ["F7"] = 0x76, ["F8"] = 0x77, ["F9"] = 0x78, ["F10"] = 0x79 };

// The game loads Steam's library when it starts; the mod finds it already loaded.
NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "libsteam_api64.so"), out _);

var assembly = Assembly.Load("BrutalistickMP");
var info = assembly.GetCustomAttribute<MelonInfoAttribute>()!;
MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
new Harmony(info.Name).PatchAll(assembly);
Call(mod.OnInitializeMelon, "OnInitializeMelon");

Scene? loaded = null;
SceneManager.sceneLoaded += (scene, _) => loaded = scene;
EngineLoop.Start();

var input = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) input.Add(line.Trim());
    input.Add("quit");
}) { IsBackground = true }.Start();
Console.WriteLine("Type F7 to F10 to press a key, or: scene <name>, accept, restart, continue, hub, spawn <item>, quit");

var clock = Stopwatch.StartNew();
var last = 0.0;
var running = true;
while (running)
{
    var pressed = new List<int>();
    while (running && input.TryTake(out var line))
    {
        if (line == "quit") running = false;
        else if (keys.TryGetValue(line.ToUpperInvariant(), out var vk))
        {
            BmpSetKey(vk, 1);
            pressed.Add(vk);
        }
        else Press(line);
    }
    if (!running) break;

    var now = clock.Elapsed.TotalSeconds;
    EngineLoop.RunFrame((float)Math.Min(now - last, 0.1));
    last = now;
    if (loaded is { } scene)
    {
        loaded = null;
        Call(() => mod.OnSceneWasInitialized(scene.buildIndex, scene.name), "OnSceneWasInitialized");
    }
    Call(mod.OnUpdate, "OnUpdate");
    Call(mod.OnGUI, "OnGUI");
    foreach (var vk in pressed) BmpSetKey(vk, 0);

    var wait = FrameTime - (clock.Elapsed.TotalSeconds - now);
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
}
Call(mod.OnApplicationQuit, "OnApplicationQuit");

// As MelonLoader does, a mod's exception is logged and the game goes on.
static void Call(Action callback, string name)
{
    try { callback(); }
    catch (Exception e) { MelonLogger.Error($"{name}: {e}"); }
}

// The game's own menu buttons, where the current scene has them.
static void Press(string line)
{
    T? Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault();
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault()?.ToLowerInvariant())
    {
        case null: break;
        case "scene" when words.Length == 2 && Find<MenuUIManager>() is { } menu: menu.SelectScene(words[1]); break;
        case "accept" when Find<MissionAcceptUI>() is { missions.Count: > 0 } board: board.AcceptMission(board.missions[0]); break;
        case "restart" when Find<MenuUIManager>() is { } menu: menu.RestartScene(); break;
        case "continue" when Find<MissionComplete>() is { } complete: complete.ContinueMission(); break;
        case "hub" when Find<MissionComplete>() is { } complete: complete.ReturnToMainHub(); break;
        case "spawn" when words.Length == 2 && Find<SpawnGunManager>() is { } gun
                          && SpawnGunManager.spawnableItems.FirstOrDefault(i => i.spawnableName == words[1]) is { } item:
            gun.currentSpawnableItem = item;
            gun.SpawnItem();
            break;
        default: Console.WriteLine($"There is no '{line}' to do here"); break;
    }
}

// Sets a key of the stand-in keyboard that user32's GetAsyncKeyState reads.
[DllImport("user32")]
static extern void BmpSetKey(int vKey, int down);
