// Stand-in for the Unity engine's own running (UnityEngine.CoreModule): scenes and their loading,
// time, Unity's seeded Random, layers, and the frame loop that starts and updates behaviours and
// steps physics. The frame loop is what the real engine runs by itself; here the program that
// hosts the mod calls EngineLoop.RunFrame once a frame.
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<(float At, Object Target)> Doomed = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void DestroyLater(Object target, float delay) => Doomed.Add((Time.time + delay, target));

        /// <summary>The game starts: its first scene loads on the first frame.</summary>
        public static void Start() => SceneManager.LoadScene(SceneManager.FirstInBuild);

        /// <summary>
        /// One frame: the last frame's screen is shown, time moves on, a scene load asked for
        /// happens, behaviours start and update, physics steps, and late destroys come due.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            GUI.Present();
            Time.Advance(deltaTime);
            SceneManager.LoadPending();

            var behaviours = new List<MonoBehaviour>();
            foreach (var go in GameObject.Live.ToArray())
                if (go.activeInHierarchy)
                    behaviours.AddRange(go.Components.OfType<MonoBehaviour>());
            foreach (var b in behaviours)
            {
                if (b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                Send(b, "Start");
            }
            foreach (var b in behaviours)
                if (b.Started && b.isActiveAndEnabled) Send(b, "Update");

            Physics.Step(deltaTime);

            foreach (var (at, target) in Doomed.ToArray())
            {
                if (at > Time.time) continue;
                Doomed.Remove((at, target));
                Object.Destroy(target);
            }
        }

        /// <summary>Calls a message method by name, as the engine does, if the behaviour has one.</summary>
        internal static void Send(Component target, string message, object argument = null)
        {
            if (target == null) return;
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                method = type.GetMethods(flags).FirstOrDefault(m => m.Name == message
                    && m.GetParameters().Length == (argument == null ? 0 : 1)
                    && (argument == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(argument)));
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, argument == null ? null : new[] { argument }); }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"[Unity] {type.Name}.{message} threw: {e.InnerException}");
            }
        }

        /// <summary>Sends a message to every behaviour on the object, enabled or not, as collisions do.</summary>
        internal static void SendToObject(GameObject go, string message, object argument)
        {
            if (go == null) return;
            foreach (var b in go.Components.OfType<MonoBehaviour>().ToArray()) Send(b, message, argument);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    /// <summary>Unity's global generator: the same seed gives the same numbers on every machine.</summary>
    public static class Random
    {
        private static uint _a, _b, _c, _d;

        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            // Spreads the seed over the four words of a xorshift128 state.
            uint s = (uint)seed;
            uint Next() { s = s * 1812433253u + 1; return s ^ (s >> 15); }
            _a = Next(); _b = Next(); _c = Next(); _d = Next() | 1;
        }

        private static uint NextUInt()
        {
            uint t = _a ^ (_a << 11);
            _a = _b; _b = _c; _c = _d;
            _d = _d ^ (_d >> 19) ^ t ^ (t >> 8);
            return _d;
        }

        public static float value => (NextUInt() & 0xFFFFFF) / (float)0xFFFFFF;
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }

    public struct LayerMask
    {
        /// <summary>Unity's built-in layers, then the game's own.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Player", "PlayerBody", "Enemy", "Item", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public static SceneData Active = new("", -1);
        public static readonly SceneData DontDestroy = new("DontDestroyOnLoad", -1);

        public readonly string Name;
        public readonly int BuildIndex;
        public readonly List<GameObject> Roots = new();
        public bool Loaded = true;

        public SceneData(string name, int buildIndex) { Name = name; BuildIndex = buildIndex; }
    }

    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData Data;

        internal Scene(SceneData data) => Data = data;

        public string name => Data?.Name ?? "";
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data is { Loaded: true };
        public bool IsValid() => isLoaded;
        public GameObject[] GetRootGameObjects() => Data?.Roots.ToArray() ?? Array.Empty<GameObject>();
    }

    public static class SceneManager
    {
        /// <summary>The scenes in the build, by name: what builds each one, in build order.</summary>
        private static readonly List<(string Name, Action Build)> Build = new();
        private static string _pending;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Adds a scene to the build; the stand-in makes scenes by code, not from files.</summary>
        public static void AddToBuild(string sceneName, Action build) => Build.Add((sceneName, build));

        public static Scene GetActiveScene() => new(SceneData.Active);

        internal static string FirstInBuild => Build[0].Name;

        /// <summary>As in Unity, the load happens at the start of the next frame; a scene not in the build is an error in the log.</summary>
        public static void LoadScene(string sceneName)
        {
            if (Build.Any(s => s.Name == sceneName)) _pending = sceneName;
            else Console.WriteLine($"[Unity] Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
        }

        internal static void LoadPending()
        {
            if (_pending == null) return;
            var name = _pending;
            _pending = null;
            var old = SceneData.Active;
            foreach (var root in old.Roots.ToArray()) Object.Destroy(root);
            old.Loaded = false;
            var index = Build.FindIndex(s => s.Name == name);
            SceneData.Active = new SceneData(name, index);
            Build[index].Build();
            sceneLoaded?.Invoke(new Scene(SceneData.Active), LoadSceneMode.Single);
        }
    }
}
