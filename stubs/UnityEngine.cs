// Stand-in for the Unity engine (UnityEngine): the objects, components, transforms and values that the
// plug-in's lines call, kept plainly in memory with no renderer. Host side, Engine runs a frame and loads a map.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName;
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public static void DontDestroyOnLoad(Object target) => (target as GameObject ?? ((Component)target).gameObject).kept = true;

        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// Destruction happens at once here, while Unity waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                go.transform.SetParent(null, false);
                foreach (var c in go.components)
                {
                    c.destroyed = true;
                    live.Remove(c);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Gone(a) && Gone(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        internal static void Call(Object target, string method)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }

    /// <summary>Host side: what the engine does between the game's scripts.</summary>
    public static class Engine
    {
        /// <summary>Advances Time, then calls Update on each live enabled MonoBehaviour, then LateUpdate, by execution order.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>()
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToArray();
            foreach (var method in new[] { "Update", "LateUpdate" })
            {
                foreach (var b in behaviours.Where(b => b != null && b.enabled))
                {
                    Object.Call(b, method);
                }
            }
        }

        /// <summary>Destroys every object that DontDestroyOnLoad did not keep.</summary>
        public static void LoadMap()
        {
            foreach (var go in Object.FindObjectsOfType<GameObject>().Where(g => g != null && g.transform.parent == null && !g.kept))
            {
                Object.Destroy(go);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public int layer { get; set; }
        public Transform transform { get; }

        /// <summary>Adds the component and runs its Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called in this stub, because RunFrame calls only Update and
            // LateUpdate. Unity also calls OnEnable, and Start before the first Update.
            Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// Only a whole name matches here, while Unity's GameObject.Find also accepts a path with
        /// slashes and skips inactive objects.
        /// </summary>
        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // No object is ever inactive here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(transform).OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        private static IEnumerable<Component> Below(Transform t) => t.gameObject.components.Concat(t.children.SelectMany(Below));
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        // Local values are kept as they are (Unity's worldPositionStays false, the only form the plug-in uses).
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched by exact name here, while Unity's Transform.Find also
        /// follows a path such as "a/b".
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        /// <summary>
        /// Only scale is applied at each level here, while Unity also applies each level's
        /// rotation. The same holds for InverseTransformVector and TransformPoint.
        /// </summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            var v = Vector3.Scale(vector, localScale);
            return parent != null ? parent.TransformVector(v) : v;
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parent != null ? parent.InverseTransformVector(vector) : vector;
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = localPosition + Vector3.Scale(position, localScale);
            return parent != null ? parent.TransformPoint(p) : p;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>anchoredPosition is the localPosition's x and y: anchors stand at the parent's pivot.</summary>
    public class RectTransform : Transform
    {
        /// <summary>
        /// The anchors are only stored in this stub, while in Unity, anchors set apart stretch the
        /// rect with its parent and change rect and offsets.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }

        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => Span(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set => Span(offsetMin, value);
        }

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>The rect's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }

        private void Span(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }

    public class SpriteRenderer : Component
    {
        /// <summary>World-space bounds, as the scene gives them (rotations are not modelled here).</summary>
        public Bounds bounds { get; set; }
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; }
    }

    public class Collider : Component
    {
    }

    public class Material : Object
    {
        public Color color { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public int cullingMask { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum ParticleSystemShapeType
    {
        Cone,
        Box
    }

    public class ParticleSystem : Component
    {
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();

        public class ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public Vector3 box { get; set; }
        }

        public class EmissionModule
        {
            public float rateOverTimeMultiplier { get; set; }
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }

        /// <summary>The monitor's modes, as the host sets them.</summary>
        public static Resolution[] resolutions { get; set; } = new Resolution[0];

        /// <summary>
        /// Width and height change at once here and fullscreen is ignored, while Unity applies a
        /// new resolution when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// This returns the same objects as FindObjectsOfType, while Unity's version also returns
        /// inactive objects and loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }

    public static class LayerMask
    {
        /// <summary>The layer names that the game gives, by index.</summary>
        public static readonly string[] names = new string[32];

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        /// <summary>
        /// Unity also treats any gap below eight times float.Epsilon as equal. Here the tolerance
        /// shrinks to zero near zero.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float this[int index]
        {
            // Any index other than 0 or 1 reads or writes z here, while Unity throws for an index
            // outside 0 to 2.
            get => index == 0 ? x : index == 1 ? y : z;
            set
            {
                if (index == 0) x = value;
                else if (index == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// The comparison is exact here, while Unity's Vector3 == treats vectors as equal when
        /// their difference is within a tiny squared length.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
