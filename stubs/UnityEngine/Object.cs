// Stand-in for Unity's object model (UnityEngine.CoreModule): objects, game objects, components,
// behaviours and transforms, with find, instantiate, destroy and DontDestroyOnLoad. There is no
// native side: everything lives in managed memory, and a destroyed object compares equal to null
// as it does in Unity.
using System.Collections;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            // A time of zero or less destroys at once here, so the object already equals null on
            // the next line; Unity destroys it only after the current Update loop, before
            // rendering.
            if (t > 0f) EngineLoop.DestroyLater(obj, t);
            else obj.DestroyNow();
        }

        internal virtual void DestroyNow() => Destroyed = true;

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (IsNull(go)) return;
            var root = go.transform.root.gameObject;
            if (root.Scene == null) return;
            root.Scene.Roots.Remove(root);
            root.Scene = SceneData.DontDestroy;
            SceneData.DontDestroy.Roots.Add(root);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, null, true, position, rotation);

        private static T Instantiate<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // An asset such as a material: a plain copy.
                var asset = (T)original.MemberwiseClone();
                asset._id = ++_nextId;
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            foreach (var made in map.Values)
                if (made is Component c && c is not Transform) Remap(c, map);
            copy.name = source.name + "(Clone)";
            copy.Register(parent);
            if (place)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, detached: true) { layer = source.layer, tag = source.tag };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            var t = copy.transform;
            t.CopyLocal(source.transform);
            map[source.transform] = t;
            foreach (var c in source.Components)
            {
                if (c is Transform) continue;
                // Every field is copied as it stands, private and unserialized ones too, while
                // Unity's Instantiate copies only serialized fields and leaves the others at their
                // initial values.
                var clone = (Component)c.MemberwiseClone();
                clone._id = ++_nextId;
                clone.Owner = copy;
                if (clone is MonoBehaviour mb) mb.Started = false;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.AttachTo(t);
            return copy;
        }

        /// <summary>
        /// A copied component points at the copies of whatever it pointed at inside the copied
        /// hierarchy, and gets lists of its own instead of sharing the original's.
        /// </summary>
        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            object Map(object x) => x is Object o && map.TryGetValue(o, out var copy) ? copy : x;
            for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(c);
                    if (value is Object) f.SetValue(c, Map(value));
                    else if (value is ICopyable copyable) f.SetValue(c, copyable.CopyWith(Map));
                    else if (value is Array array)
                    {
                        var fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++) fresh.SetValue(Map(fresh.GetValue(i)), i);
                        f.SetValue(c, fresh);
                    }
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        var fresh = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var e in list) fresh.Add(Map(e));
                        f.SetValue(c, fresh);
                    }
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            // Only game objects in a loaded scene and their components are searched, so a material
            // or ScriptableObject is never found, while Unity also returns other loaded objects of
            // the type.
            foreach (var go in GameObject.Live.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.Components)
                    if (c is T tc) found.Add(tc);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    /// <summary>Holders of objects that a copy of a hierarchy must not share with the original.</summary>
    internal interface ICopyable
    {
        object CopyWith(Func<object, object> remap);
    }

    /// <summary>A component that cannot be without another: adding it adds that one first.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) => Type = type;

        public Type Type { get; }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        /// <summary>Every object in a loaded scene, oldest first; prefabs are not in it.</summary>
        internal static readonly List<GameObject> Live = new();

        internal readonly List<Component> Components = new();
        /// <summary>The scene of a root object; null for prefabs and children.</summary>
        internal SceneData Scene;
        internal bool IsAsset;
        private bool _activeSelf = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, detached: false) { }

        internal GameObject(string name, bool detached)
        {
            this.name = name;
            var t = new Transform { Owner = this };
            Components.Add(t);
            if (!detached) Register(null);
        }

        /// <summary>Puts a new hierarchy in the active scene, or under a parent.</summary>
        internal void Register(Transform parent)
        {
            foreach (var t in transform.GetComponentsInChildren<Transform>(true)) Live.Add(t.gameObject);
            if (parent != null) transform.AttachTo(parent);
            else
            {
                Scene = SceneData.Active;
                Scene.Roots.Add(this);
            }
        }

        /// <summary>Turns a hierarchy into a prefab: out of every scene, never found or updated.</summary>
        internal static GameObject MakePrefab(GameObject root)
        {
            root.transform.SetParent(null);
            root.Scene?.Roots.Remove(root);
            root.Scene = null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.IsAsset = true;
                Live.Remove(t.gameObject);
            }
            return root;
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !IsAsset && !Destroyed
            && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, as Unity would send.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public Scene scene => new(transform.root.gameObject.Scene);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a BoxCollider here, while Unity gives both a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent needs in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!Components.Any(needs.Type.IsInstanceOfType)) AddComponent(needs.Type);
            // Types registered in Il2Cpp are made through their (IntPtr) constructor.
            var c = (Component)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)
                : Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null));
            c.Owner = this;
            // No Awake or OnEnable is called here, while Unity calls them on a new MonoBehaviour
            // before AddComponent returns.
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null);
            Scene?.Roots.Remove(this);
            Scene = null;
            Live.Remove(this);
            // Only flags and lists change: no OnDisable or OnDestroy is sent, as Unity sends.
            foreach (var c in Components) c.Destroyed = true;
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }
        public string tag => Owner.tag;

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T[] GetComponents<T>() => Owner.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !t.gameObject.IsAsset) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var child in t.Children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            // The argument is ignored: inactive objects up the chain are searched as well, while
            // Unity skips them unless includeInactive is true.
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            // The Transform is left alone silently, while Unity refuses this with an error
            // message.
            if (this is Transform) return;
            Owner?.Components.Remove(this);
            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, as Unity would send.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Built with new(), so no Awake or OnEnable runs, while Unity calls both when it creates
        /// the instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    /// <summary>Position, rotation and scale relative to the parent, and the world values from them.</summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _parent == null ? p : _parent.InverseTransformPoint(p);
            return Vector3.Scale(Inverse(localScale), Quaternion.Inverse(localRotation) * (inParent - localPosition));
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Inverse(Vector3 s) => new(s.x != 0 ? 1 / s.x : 0, s.y != 0 ? 1 / s.y : 0, s.z != 0 ? 1 / s.z : 0);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            var go = gameObject;
            if (_parent == null)
            {
                if (newParent == null) return;
                go.Scene?.Roots.Remove(go);
                go.Scene = null;
            }
            else _parent.Children.Remove(this);
            _parent = null;
            if (newParent != null) AttachTo(newParent);
            else if (!go.IsAsset && !go.Destroyed)
            {
                go.Scene = SceneData.Active;
                go.Scene.Roots.Add(go);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = _parent == null ? Vector3.one : _parent.lossyScale;
                localScale = Vector3.Scale(scale, Inverse(ps));
            }
        }

        internal void AttachTo(Transform newParent)
        {
            _parent = newParent;
            newParent.Children.Add(this);
        }

        internal void CopyLocal(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }
    }
}
