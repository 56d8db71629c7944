// Stand-in for the engine (UnityEngine): object lifetime, game objects, components and the transform
// hierarchy. Written from what the plug-in and the example call; not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        public static void Destroy(Object target)
        {
            // Destruction happens at once here, with each component's OnDestroy run, while Unity
            // defers the actual destroy until after the current Update loop.
            if (target) target.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            destroyed = true;
        }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static implicit operator bool(Object o) => !Dead(o);

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = Dead(a), bDead = Dead(b);
            return aDead || bDead ? aDead && bDead : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name;
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// A GameObject built without a name is called "GameObject" in this stub, while Unity names
        /// it "New Game Object".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake runs here, while Unity also calls OnEnable at once and Start before the
            // component's first Update.
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => Live<T>().FirstOrDefault();

        /// <summary>The components of type T that are not destroyed.</summary>
        internal IEnumerable<T> Live<T>() => components.Where(c => c).OfType<T>();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Component component in components.ToArray()) Destroy(component);
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.Live<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, includeInactive, result);
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> result)
        {
            // Only activeSelf is checked, so the start object is searched even when a parent above
            // it is inactive, while Unity tests activeInHierarchy.
            if (!includeInactive && !node.gameObject.activeSelf) return;
            result.AddRange(node.gameObject.Live<T>());
            foreach (Transform child in node.children) Collect(child, includeInactive, result);
        }

        internal void Call(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    info.Invoke(this, null);
                    return;
                }
            }
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Call("OnDestroy");
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>Parents this transform; its local values stay, so it moves with the new parent.</summary>
        public void SetParent(Transform newParent)
        {
            // Unity's one-argument SetParent keeps the world position and changes the local values
            // instead.
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 position
        {
            get => parent != null ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent != null ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent != null ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 lossyScale => parent != null ? Vector3.Scale(parent.lossyScale, localScale) : localScale;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent != null ? parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parent != null ? parent.InverseTransformPoint(point) : point;
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            rotation = newRotation;
            position = newPosition;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other) return true;
            }
            return false;
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public static class Resources
    {
        internal static readonly List<Object> loaded = new List<Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => loaded.OfType<T>().Where(o => o).ToArray();
    }

    public static class Application
    {
        public static event Action quitting;

        /// <summary>
        /// Only the quitting event is raised and nothing shuts down, unlike Unity in a player
        /// build.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    /// <summary>Set by the host's frame step.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedTime { get; set; }
        /// <summary>
        /// Unity's default fixed timestep is 0.02 seconds, not a sixtieth.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; set; }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
    }
}
