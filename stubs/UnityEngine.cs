// Stand-in for the Unity engine: the members that the plug-in, the game stand-in and the example
// host call, keeping the engine's rules for objects, hierarchies, Instantiate and the
// Awake/Start/FixedUpdate/Update/OnDestroy calls. EngineLoop is not a Unity API: it runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        // A destroyed object counts as null, as in Unity.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a ? !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        // Scenes are not loaded here, so every object outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Copies the whole hierarchy. Public and [SerializeField] fields are copied, lists and arrays
        /// as new ones, and references into the copied hierarchy point at their copies.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent = null)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneHierarchy(original, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component component) CopyFields(component, pair.Value, map);
            }
            copy.name += "(Clone)";
            copy.transform.SetParent(parent);
            copy.asset = false;
            EngineLoop.Wake(copy);
            return copy;
        }

        static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> map)
        {
            // Held as an asset until its fields are copied, so nothing in it wakes early.
            var copy = new GameObject(original.name) { asset = true, activeSelf = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.components.Skip(1))
            {
                map[component] = copy.AddComponent(component.GetType());
            }
            foreach (var child in original.transform.children)
            {
                CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform);
            }
            return copy;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Public fields marked [NonSerialized] and readonly fields are copied here
                    // too, while Unity leaves both out of a clone.
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                    }
                }
            }
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
                case ValueType _ when !value.GetType().IsPrimitive && !value.GetType().IsEnum:
                    // The boxed struct is already a copy; its own fields are copied in place.
                    CopyFields(value, value, map);
                    return value;
                // Other references, such as plain class instances and dictionaries, are shared
                // with the original here, while Unity copies instances of [Serializable] classes
                // by value and leaves fields of types it does not serialize at their initial
                // values.
                default:
                    return value;
            }
        }

        /// <summary>
        /// Immediate here: OnDestroy runs on every awoken behaviour, and the object leaves its parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.SetParent(null);
            }
            else if (obj is Component component)
            {
                // A Transform destroyed on its own is only marked destroyed here and stays on its
                // object, while Unity refuses to destroy a Transform and logs an error.
                if (component is MonoBehaviour behaviour && behaviour.awoken) behaviour.Call("OnDestroy");
                if (!(component is Transform)) component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Bundle assets and game prefabs: their behaviours never run.
        internal bool asset;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        internal bool live => transform.parent ? transform.parent.gameObject.live : !asset;

        public void SetActive(bool value)
        {
            // OnEnable and OnDisable are never called in this stub, unlike Unity, which calls them
            // as the object becomes active or inactive in hierarchy.
            activeSelf = value;
            EngineLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                EngineLoop.behaviours.Add(behaviour);
                EngineLoop.Wake(this);
            }
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here, while Unity's GetComponentInParent without
            // includeInactive skips objects inactive in hierarchy.
            for (var t = transform; t; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// This object first, then its children depth first; without includeInactive, objects
        /// inactive in hierarchy are skipped.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        internal void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Follows a '/' path of child names, inactive children included; "" is this transform.
        /// </summary>
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                found = found.children.FirstOrDefault(c => c.name == part);
                if (!found) return null;
            }
            return found;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t; t = t.parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        internal bool running => !destroyed && gameObject.live && gameObject.activeInHierarchy;

        internal object Call(string method)
        {
            try
            {
                return GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
                return null;
            }
        }
    }

    /// <summary>
    /// Not a Unity API: the stand-in's frame driver. The host calls RunFrame once a frame, with the
    /// keys pressed in it.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static KeyCode[] pressed = new KeyCode[0];

        /// <summary>
        /// Awake for each behaviour not yet awoken, once its object is live and active in hierarchy.
        /// </summary>
        internal static void Wake(GameObject gameObject)
        {
            if (!gameObject.live || !gameObject.activeInHierarchy) return;
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                if (behaviour.awoken) continue;
                behaviour.awoken = true;
                behaviour.Call("Awake");
            }
            foreach (var child in gameObject.transform.children.ToArray()) Wake(child.gameObject);
        }

        public static void RunFrame(params KeyCode[] keys) => RunFrame(1, keys);

        /// <summary>
        /// Start for new behaviours (an IEnumerator Start runs as a coroutine up to its first yield),
        /// then FixedUpdate once per physics step (zero or more in a frame), then Update once, then the
        /// coroutines that waited from an earlier frame.
        /// </summary>
        public static void RunFrame(int fixedSteps, params KeyCode[] keys)
        {
            pressed = keys;
            behaviours.RemoveAll(b => b.destroyed);
            var waiting = coroutines.ToArray();
            foreach (var behaviour in behaviours.ToArray())
            {
                if (!behaviour.running || behaviour.started) continue;
                behaviour.started = true;
                if (behaviour.Call("Start") is IEnumerator routine) Resume((behaviour, routine));
            }
            for (var step = 0; step < fixedSteps; step++)
            {
                foreach (var behaviour in behaviours.ToArray())
                {
                    if (behaviour.running && behaviour.started) behaviour.Call("FixedUpdate");
                }
            }
            foreach (var behaviour in behaviours.ToArray())
            {
                if (behaviour.running && behaviour.started) behaviour.Call("Update");
            }
            foreach (var coroutine in waiting)
            {
                coroutines.Remove(coroutine);
                if (coroutine.owner.running) Resume(coroutine);
            }
            pressed = new KeyCode[0];
        }

        static void Resume((MonoBehaviour owner, IEnumerator routine) coroutine)
        {
            try
            {
                // Every yielded value waits exactly one frame here, while Unity waits on a
                // WaitForSeconds, a WaitForFixedUpdate or a nested coroutine as its type says.
                if (coroutine.routine.MoveNext()) coroutines.Add(coroutine);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake and OnEnable are not called on the new instance here, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform rootBone;
        public Mesh sharedMesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];

        // Read and written as copies, as in Unity.
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = (Transform[])value.Clone(); }
    }

    public class Light : Component
    {
        public Color color;
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object { }
    public class Mesh : Object { }
    public class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public enum KeyCode
    {
        /// <summary>
        /// The numbers behind these names differ from Unity's KeyCode values, so only the names
        /// match the engine, as in config text.
        /// </summary>
        None, Space, Return, Escape, Tab, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        // Keys pressed in this frame count as down and as held.
        public static bool GetKeyDown(KeyCode key) => EngineLoop.pressed.Contains(key);
        /// <summary>
        /// Unity's GetKey stays true on every frame the key is held, not only the frame it goes
        /// down.
        /// </summary>
        public static bool GetKey(KeyCode key) => EngineLoop.pressed.Contains(key);
    }

    public static class Debug
    {
        public static void LogWarning(object message, Object context = null) => Console.WriteLine($"[Warning:Unity Log] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Error:Unity Log] {message}");
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
