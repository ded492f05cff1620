// Stand-in for what Unity draws (UnityEngine.CoreModule, TextRenderingModule, IMGUIModule,
// AudioModule, ParticleSystemModule, UIModule). Meshes, materials and renderers are plain data and
// nothing is rendered; the screen of this stand-in is standard output: GUI text drawn in OnGUI and
// world text are printed when they change.
using System.Text;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();

        public Bounds bounds;

        /// <summary>
        /// Unity's Mesh has only a parameterless constructor and takes its bounds from its
        /// vertices; here a mesh is just a name and a box of the given size centred on the origin.
        /// </summary>
        public Mesh(string name, Vector3 size) { this.name = name; bounds = new Bounds(Vector3.zero, size); }

        /// <summary>Unity's built-in shapes, by their bounds.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (!Primitives.TryGetValue(type, out var mesh))
                Primitives[type] = mesh = new Mesh(type.ToString(), type switch
                {
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1, 2, 1),
                    PrimitiveType.Plane => new Vector3(10, 0, 10),
                    PrimitiveType.Quad => new Vector3(1, 1, 0),
                    _ => Vector3.one,
                });
            return mesh;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The shaders the build includes.</summary>
        private static readonly string[] Included =
        {
            "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Universal Render Pipeline/Unlit", "GUI/Text Shader",
        };
        private static readonly Dictionary<string, Shader> Loaded = new();

        public static Shader Find(string name)
        {
            if (Array.IndexOf(Included, name) < 0) return null;
            if (!Loaded.TryGetValue(name, out var shader)) Loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var (key, value) in source._colors) _colors[key] = value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetColor(string propertyName, Color value) => _colors[propertyName] = value;
        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out var c) ? c : Color.white;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        protected virtual Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The world box around the drawn mesh.</summary>
        public Bounds bounds
        {
            get
            {
                var local = DrawnMesh?.bounds ?? new Bounds(Vector3.zero, Vector3.zero);
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = -min;
                for (int i = 0; i < 8; i++)
                {
                    var p = transform.TransformPoint(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    min = System.Numerics.Vector3.Min(min, p);
                    max = System.Numerics.Vector3.Max(max, p);
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = Array.Empty<Transform>();
        public Transform rootBone;

        protected override Mesh DrawnMesh => sharedMesh;
    }

    public sealed class Font : Object
    {
        public Material material;
    }

    public static class Resources
    {
        private static Font _legacyFont;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf")
                return (T)(Object)(_legacyFont ??= new Font { name = "LegacyRuntime", material = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material" } });
            throw new ArgumentException($"The resource {path} could not be loaded from the resource file!");
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    /// <summary>Text in the world; printed when it changes.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        private string _text = "";

        public Font font;
        public int fontSize;
        public float characterSize = 1f;
        public TextAnchor anchor;
        public TextAlignment alignment;
        public Color color = Color.white;

        public string text
        {
            get => _text;
            set
            {
                if (value == _text) return;
                _text = value ?? "";
                Console.WriteLine($"[screen] world text '{name}': {_text.Replace("\n", " / ")}");
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
    }

    public sealed class Canvas : Behaviour { }

    public sealed class AudioClip : Object { }

    /// <summary>Sound; the stand-in's speaker is standard output too.</summary>
    public sealed class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip) => Console.WriteLine($"[sound] '{clip?.name}' from '{name}'");
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Only sets the flag: no particles are emitted, and nothing here ever sets isPlaying back
        /// to false, whereas in Unity it turns false once the system stops.
        /// </summary>
        public void Play() => isPlaying = true;
    }

    /// <summary>The immediate-mode GUI: what OnGUI draws in a frame is printed when it differs from the last frame's.</summary>
    public static class GUI
    {
        private static readonly StringBuilder Frame = new();
        private static string _shown = "";

        /// <summary>
        /// The rect is ignored and empty text draws nothing here, whereas Unity draws a box or
        /// label at that position, a box even with no text; here only the text is kept, one line
        /// per call, in draw order.
        /// </summary>
        public static void Box(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text) => Draw(text);

        private static void Draw(string text)
        {
            if (!string.IsNullOrEmpty(text)) Frame.AppendLine(text);
        }

        internal static void Present()
        {
            var now = Frame.ToString();
            Frame.Clear();
            if (now == _shown) return;
            _shown = now;
            Console.WriteLine(now.Length == 0 ? "[screen] panel hidden" : "[screen] panel:\n" + now.TrimEnd());
        }
    }
}
