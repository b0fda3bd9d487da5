// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.EventSystems,
// UnityEngine.UI and TMPro): objects with Unity's null/destroyed semantics, game objects and
// components, transforms, math, time, cursor, screen, key input, a camera with a simple perspective
// projection, box-collider raycasts, and the frame loop that a host calls. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    public class Object
    {
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;
        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object first, Object second)
        {
            bool firstGone = !first, secondGone = !second;
            return firstGone || secondGone ? firstGone && secondGone : ReferenceEquals(first, second);
        }
        public static bool operator !=(Object first, Object second) => !(first == second);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Destroy acts at once here, running OnDisable and OnDestroy and detaching the object
        /// before returning. Unity only marks the object and destroys it at the end of the frame.
        /// </summary>
        public static void Destroy(Object value) { if (value) value.Dispose(); }
        internal virtual void Dispose() { destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.objects.Add(this);
        }
        public Transform transform { get; }
        bool active = true;
        /// <summary>
        /// Only the flag changes here. In Unity this also sends OnEnable or OnDisable to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Only Awake is sent. This stub never sends OnEnable or Start, which Unity calls after
            // adding an enabled behaviour.
            if (component is MonoBehaviour behaviour) Engine.Awake(behaviour);
            return component;
        }
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(component => component);
        public T GetComponentInParent<T>() where T : Component
        {
            for (var current = transform; current; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found) return found;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        internal override void Dispose()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Dispose();
            foreach (var component in components.ToArray()) component.Dispose();
            transform.SetParent(null);
            Engine.objects.Remove(this);
            base.Dispose();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : Component => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal override void Dispose()
        {
            if (this is MonoBehaviour behaviour) Engine.Stop(behaviour);
            gameObject.components.Remove(this);
            base.Dispose();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>
    /// Each level carries only a yaw (rotation about y), a position and a scale.
    /// </summary>
    public sealed class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public void SetParent(Transform value)
        {
            parentTransform?.children.Remove(this);
            parentTransform = value;
            value?.children.Add(this);
        }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform ? parentTransform.children.IndexOf(this) : 0;
        public Transform Find(string childName) => children.FirstOrDefault(child => child.gameObject.name == childName);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        float Yaw => localEulerAngles.y + (parentTransform ? parentTransform.Yaw : 0);
        public Vector3 eulerAngles => new Vector3(0, Mathf.Repeat(Yaw, 360), 0);
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;
        public Vector3 forward => Turn(new Vector3(0, 0, 1), Yaw);
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Vector3 TransformPoint(Vector3 point)
        {
            var result = localPosition + Turn(Vector3.Scale(localScale, point), localEulerAngles.y);
            return parentTransform ? parentTransform.TransformPoint(result) : result;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform) point = parentTransform.InverseTransformPoint(point);
            var turned = Turn(point - localPosition, -localEulerAngles.y);
            return new Vector3(turned.x / localScale.x, turned.y / localScale.y, turned.z / localScale.z);
        }
        static Vector3 Turn(Vector3 value, float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad, cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
            return new Vector3(value.x * cos + value.z * sin, value.y, value.z * cos - value.x * sin);
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledTime => realtimeSinceStartup;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1600 by 900 unless a caller sets it. In Unity these report the actual window
        /// size and cannot be assigned.
        /// </summary>
        public static int width { get; set; } = 1600;
        public static int height { get; set; } = 900;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>
        /// The keys of one press go down together in the next frame and are released after it.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// This is the same test as GetKeyDown, so a key counts as held only in the single frame of
        /// its press. In Unity, GetKey stays true while the key is down.
        /// </summary>
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60;
        /// <summary>
        /// Takes the first active, enabled camera in creation order, whatever its tag. Unity
        /// returns the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Engine.objects.SelectMany(item => item.components).OfType<Camera>().FirstOrDefault(camera => camera.isActiveAndEnabled);
        /// <summary>
        /// x and y are pixels from the bottom-left corner; z is the depth in front of the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 point)
        {
            var local = transform.InverseTransformPoint(point);
            float focal = Screen.height / 2f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            // A point at or behind the camera gives x and y of -1 here. Unity still projects such
            // a point and reports the negative z.
            if (local.z <= 0) return new Vector3(-1, -1, local.z);
            return new Vector3(Screen.width / 2f + local.x / local.z * focal, Screen.height / 2f + local.y / local.z * focal, local.z);
        }
    }

    public class Collider : Component { public bool isTrigger; }
    public sealed class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public struct RaycastHit { public Collider collider; }

    public static class Physics
    {
        /// <summary>
        /// Hits the nearest active, non-trigger box collider along the ray within maxDistance.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            float best = float.PositiveInfinity, length = direction.magnitude;
            foreach (var box in Engine.objects.Where(item => item.activeInHierarchy).SelectMany(item => item.components).OfType<BoxCollider>().ToArray())
            {
                // Triggers are always skipped here, while Unity hits them by default through
                // Physics.queriesHitTriggers. Colliders other than boxes are never tested.
                if (box.isTrigger || length == 0) continue;
                var start = box.transform.InverseTransformPoint(origin);
                var step = box.transform.InverseTransformPoint(origin + direction) - start;
                Vector3 min = box.center - box.size * .5f, max = box.center + box.size * .5f;
                float near = 0, far = float.PositiveInfinity;
                bool inside = true;
                for (int axis = 0; axis < 3 && inside; axis++)
                {
                    float from = start[axis], delta = step[axis];
                    if (Math.Abs(delta) < 1e-7f) { inside = from >= min[axis] && from <= max[axis]; continue; }
                    float first = (min[axis] - from) / delta, second = (max[axis] - from) / delta;
                    near = Math.Max(near, Math.Min(first, second));
                    far = Math.Min(far, Math.Max(first, second));
                    inside = near <= far;
                }
                // A ray starting inside a box gives near 0, and so a hit at distance 0. Unity
                // reports no hit for a collider that contains the ray's origin.
                float distance = near * length;
                if (!inside || distance > maxDistance || distance >= best) continue;
                best = distance;
                hit = new RaycastHit { collider = box };
            }
            return hit.collider;
        }
    }

    public sealed class Mesh : Object { public Bounds bounds; }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public sealed class MeshRenderer : Component { }

    public class Texture : Object { }
    public enum TextureFormat { RGBA32 = 4 }
    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        /// <summary>
        /// SetPixel and Apply store and upload nothing here. In Unity they change the texture's
        /// pixels.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>
    /// The frame loop that the host runs: Awake when a behaviour is added, then per frame
    /// FixedUpdate, Update, one step of each coroutine and the OnGUI passes (Layout, one per queued
    /// input event, Repaint). Time advances by a fixed step each frame.
    /// </summary>
    public static class Engine
    {
        public const float Step = .1f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Event> queued = new List<Event>();

        public static void Queue(Event input) { queued.Add(input); }
        public static void Press(params KeyCode[] keys) { Input.pressed.UnionWith(keys); }

        public static void Frame()
        {
            Time.realtimeSinceStartup += Step;
            foreach (var name in new[] { "FixedUpdate", "Update" })
                foreach (var behaviour in Behaviours()) Send(behaviour, name);
            foreach (var coroutine in coroutines.ToArray()) Advance(coroutine);
            var inputs = queued.ToArray();
            queued.Clear();
            GUI.Pass(new Event { type = EventType.Layout }, Behaviours);
            foreach (var input in inputs) GUI.Pass(input, Behaviours);
            GUI.Pass(new Event { type = EventType.Repaint }, Behaviours);
            Input.pressed.Clear();
        }

        /// <summary>
        /// Destroys every object (running OnDisable and OnDestroy) and starts time and input over.
        /// </summary>
        public static void Reset()
        {
            foreach (var item in objects.ToArray()) Object.Destroy(item);
            coroutines.Clear(); queued.Clear(); Input.pressed.Clear();
            Time.realtimeSinceStartup = 0;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            GUIUtility.keyboardControl = 0;
        }

        static MonoBehaviour[] Behaviours() =>
            objects.SelectMany(item => item.components).OfType<MonoBehaviour>().Where(behaviour => behaviour.isActiveAndEnabled).ToArray();

        internal static void Awake(MonoBehaviour behaviour) { Send(behaviour, "Awake"); }

        internal static void Stop(MonoBehaviour behaviour)
        {
            Send(behaviour, "OnDisable");
            Send(behaviour, "OnDestroy");
            coroutines.RemoveAll(coroutine => coroutine.owner == behaviour);
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var current = type; method == null && current != null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Report(error.InnerException); }
        }

        /// <summary>
        /// As in Unity, an exception in a behaviour is logged and the frame goes on.
        /// </summary>
        internal static void Report(Exception error) { Console.WriteLine("[Error  : Unity] " + error); }

        /// <summary>
        /// A yielded IEnumerator runs to its end before the one that yielded it goes on; any other
        /// yielded value waits for the next frame.
        /// </summary>
        static void Advance(Coroutine coroutine)
        {
            try
            {
                while (coroutine.stack.Count > 0)
                {
                    var top = coroutine.stack.Peek();
                    if (!top.MoveNext()) { coroutine.stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { coroutine.stack.Push(nested); continue; }
                    return;
                }
            }
            catch (Exception error) { Report(error); }
            coroutines.Remove(coroutine);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public int handle; }
    public static class SceneManager
    {
        /// <summary>
        /// Always handle 1 here. In Unity the handle identifies the loaded scene.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { handle = 1 };
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject;
    }
}

namespace UnityEngine.UI
{
    public sealed class InputField : Behaviour { public bool isFocused; }
}

namespace TMPro
{
    public sealed class TMP_InputField : UnityEngine.Behaviour { public bool isFocused; }
}
