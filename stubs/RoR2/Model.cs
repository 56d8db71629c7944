// Stand-in for the game's (RoR2) character models, item displays, hurt boxes, aim animator, child
// locator and pooled effects.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class TemporaryOverlayInstance
    {
        public Material materialInstance;
        public float duration = 1f;
        public float age;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
        }

        private static readonly int fadeId = Shader.PropertyToID("_Fade");
        private readonly List<Material> builtFrom = new List<Material>();
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public List<TemporaryOverlayInstance> temporaryOverlays = new List<TemporaryOverlayInstance>();
        public Material[] currentOverlays = new Material[8];
        public int activeOverlayCount;
        public float fade = 1f;
        public bool forceUpdate;

        /// <summary>The game's late update: overlays age and are rebuilt, then the materials.</summary>
        public void LateUpdate()
        {
            foreach (TemporaryOverlayInstance overlay in temporaryOverlays) overlay.age += Time.deltaTime;
            temporaryOverlays.RemoveAll(o => o.age >= o.duration);
            UpdateOverlays();
            UpdateMaterials();
        }

        public void UpdateMaterials() => On.RoR2.CharacterModel.CallUpdateMaterials(this);

        public void UpdateOverlays() => On.RoR2.CharacterModel.CallUpdateOverlays(this);

        internal void OriginalUpdateMaterials()
        {
            foreach (RendererInfo info in baseRendererInfos)
            {
                if (!info.renderer) continue;
                info.renderer.GetPropertyBlock(block);
                block.SetFloat(fadeId, fade);
                info.renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>Rebuilds the active overlays when they changed or a rebuild is forced.</summary>
        internal void OriginalUpdateOverlays()
        {
            List<Material> wanted = temporaryOverlays.Select(o => o.materialInstance).Where(m => m).Take(currentOverlays.Length).ToList();
            if (!forceUpdate && wanted.SequenceEqual(builtFrom)) return;
            forceUpdate = false;
            builtFrom.Clear();
            builtFrom.AddRange(wanted);
            System.Array.Clear(currentOverlays, 0, currentOverlays.Length);
            wanted.CopyTo(currentOverlays);
            activeOverlayCount = wanted.Count;
        }
    }

    public class ItemDisplay : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public class HurtBox : MonoBehaviour
    {
        public bool isSniperTarget;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes;
        public HurtBox mainHurtBox;
    }

    public class HitBox : MonoBehaviour { }

    /// <summary>Reports the aim's yaw relative to the body, as the arms are aimed.</summary>
    public class AimAnimator : MonoBehaviour
    {
        public struct AimAngles
        {
            public float yaw;
        }

        public AimAngles currentLocalAngles;
        public InputBankTest inputBank;
        public CharacterDirection directionComponent;

        public void Update()
        {
            if (!inputBank || !directionComponent) return;
            Vector3 aim = inputBank.aimDirection;
            float aimYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            currentLocalAngles.yaw = Mathf.DeltaAngle(directionComponent.yaw, aimYaw);
        }
    }

    public class EffectData
    {
        public GameObject rootObject;
        public short modelChildIndex = -1;
        public bool modelChildIndexIsHurtBoxIndex;
        public Vector3 origin;
    }

    /// <summary>A pooled effect: Reset runs when it is spawned or taken again from the pool.</summary>
    public class EffectComponent : MonoBehaviour
    {
        public EffectData effectData;

        public void Reset() => On.RoR2.EffectComponent.Call(this);

        /// <summary>Placed at the root's model child when one is named, else at the origin.</summary>
        internal void OriginalReset()
        {
            gameObject.SetActive(true);
            if (effectData == null) return;
            Transform child = null;
            ModelLocator locator = effectData.rootObject ? effectData.rootObject.GetComponent<ModelLocator>() : null;
            if (locator && locator.modelTransform && effectData.modelChildIndex >= 0 && !effectData.modelChildIndexIsHurtBoxIndex)
            {
                ChildLocator children = locator.modelTransform.GetComponent<ChildLocator>();
                child = children ? children.FindChild(effectData.modelChildIndex) : null;
            }
            transform.position = child ? child.position : effectData.origin;
        }
    }
}

/// <summary>The model's named children, by index.</summary>
public class ChildLocator : MonoBehaviour
{
    public struct NameTransformPair
    {
        public string name;
        public Transform transform;
    }

    public NameTransformPair[] transformPairs = new NameTransformPair[0];

    public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;

    public Transform FindChild(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].transform : null;

    public string FindChildName(int childIndex) => childIndex >= 0 && childIndex < transformPairs.Length ? transformPairs[childIndex].name : null;

    public int FindChildIndex(string childName) => System.Array.FindIndex(transformPairs, p => p.name == childName);
}
