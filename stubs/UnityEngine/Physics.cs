// Stand-in for the engine's (UnityEngine) colliders and ray casts, layers, key codes, the animator
// and particle systems, and for its UI focus: the event system's selection, the UI input field and
// TextMeshPro's input field.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class BoxCollider : Collider
    {
        internal static readonly List<BoxCollider> all = new List<BoxCollider>();

        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        private void Awake() => all.Add(this);
        private void OnDestroy() => all.Remove(this);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled box collider on a layer of the mask along the ray; boxes are axis-aligned.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool hit = false;
            foreach (BoxCollider box in BoxCollider.all)
            {
                if (!box || !box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 c = box.transform.TransformPoint(box.center);
                Vector3 half = Vector3.Scale(box.size, box.transform.lossyScale) * 0.5f;
                float enter = 0f, exit = maxDistance;
                float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
                float[] lo = { c.x - half.x, c.y - half.y, c.z - half.z }, hi = { c.x + half.x, c.y + half.y, c.z + half.z };
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    if (System.Math.Abs(d[axis]) < 1e-8f)
                    {
                        miss = o[axis] < lo[axis] || o[axis] > hi[axis];
                        continue;
                    }
                    float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                    enter = Mathf.Max(enter, Mathf.Min(t1, t2));
                    exit = Mathf.Min(exit, Mathf.Max(t1, t2));
                    miss = enter > exit;
                }
                if (miss || (hit && enter >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { distance = enter };
            }
            return hit;
        }
    }

    public struct LayerMask
    {
        internal static readonly string[] names = new string[32];

        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, Return, Escape, Tab, Backspace, Insert, Delete, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, LeftCommand, RightCommand,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

    /// <summary>Layers by name with a weight; a state played on a layer lasts one second (every clip of
    /// the stand-in does), with a blend in over its first tenth.</summary>
    public class Animator : Behaviour
    {
        private sealed class Layer
        {
            public string name;
            public float weight = 1f;
            public float playing;
        }

        private const float ClipLength = 1f;
        private const float BlendTime = 0.1f;
        private readonly List<Layer> layers = new List<Layer>();

        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public int layerCount => layers.Count;

        public void AddLayer(string name) => layers.Add(new Layer { name = name });
        public int GetLayerIndex(string name) => layers.FindIndex(l => l.name == name);
        public float GetLayerWeight(int layer) => layers[layer].weight;
        public void Play(string stateName, int layer) => layers[layer].playing = ClipLength;
        public bool IsInTransition(int layer) => layers[layer].playing > ClipLength - BlendTime;
        public int GetCurrentAnimatorClipInfoCount(int layer) => layers[layer].playing > 0f ? 1 : 0;
        public int GetNextAnimatorClipInfoCount(int layer) => IsInTransition(layer) ? 1 : 0;

        public void Update(float deltaTime)
        {
            foreach (Layer layer in layers) layer.playing = Mathf.Max(0f, layer.playing - deltaTime);
        }
    }

    public enum ParticleSystemScalingMode { Hierarchy, Local }

    public class ParticleSystem : Component
    {
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.UI
{
    public class InputField : MonoBehaviour
    {
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
