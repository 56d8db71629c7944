/*
 * Fades the own character's weapon, body and item meshes while the camera looks through its head,
 * hides headgear, and can hide the whole model while a skill plays a full body animation. The
 * camera's pre-cull hook, OnPreCull, drives all of it once per frame. Begin records the session
 * and waits a frame, Classify then sorts the model's renderers, and UpdateFade turns each group's
 * screen coverage into an alpha that Apply writes as a dither _Fade value or as hiding. Coverage
 * comes either from tiles drawn by a command buffer and read back asynchronously in OnReadback, or
 * from bounding boxes projected onto the screen. All state is static and shared between sessions:
 * End restores every change and clears it, and a generation counter drops readbacks that arrive
 * after the session ended.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using RoR2;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterFirstPerson
{
    /// <summary>
    /// Visual effects that only apply while viewing the own character from first person.
    ///
    /// Coverage of the body parts on screen is measured in the render itself. The renderers are drawn into
    /// a small tile of a render texture with a plain material, and the fraction of the tile that is
    /// covered decides how far the part has faded. Headgear is hidden outright. Items are faded at half
    /// the weapon's thresholds, and the body has thresholds of its own.
    ///
    /// Until the first readback has arrived for a part, its rendered coverage does not count.
    /// If the render texture or the readback are not available, coverage falls back to the projection of
    /// the bounding boxes of the renderers.
    /// </summary>
    internal static class FirstPersonVisuals
    {
        /// <summary>
        /// Measurable renderers that are neither body nor headgear. Their list order sets the order
        /// in which weaponCursor rotates them through the coverage tiles.
        /// </summary>
        private static readonly List<FadeGroup> weaponGroups = new List<FadeGroup>();
        /// <summary>
        /// Renderers with no mesh to measure. Each frame they take the lowest alpha of the non-glow
        /// weapon groups.
        /// </summary>
        private static readonly List<FadeRenderer> followers = new List<FadeRenderer>();
        /// <summary>
        /// Non-body renderers that travel with the head; every frame they are applied at alpha 0.
        /// </summary>
        private static readonly List<FadeRenderer> headgear = new List<FadeRenderer>();
        /// <summary>
        /// Item groups in the order they were found; itemCursor rotates through this list when
        /// tiles run short.
        /// </summary>
        private static readonly List<FadeGroup> items = new List<FadeGroup>();
        /// <summary>
        /// One group per item display, so a display that is already known is not added again on the
        /// next refresh.
        /// </summary>
        private static readonly Dictionary<ItemDisplay, FadeGroup> itemGroups = new Dictionary<ItemDisplay, FadeGroup>();
        /// <summary>
        /// The value of updateWhenOffscreen that each skinned renderer had before it was first
        /// forced on. End writes these values back.
        /// </summary>
        private static readonly Dictionary<SkinnedMeshRenderer, bool> boundsOverrides = new Dictionary<SkinnedMeshRenderer, bool>();
        /// <summary>
        /// Instance IDs of bodies whose classification has been logged. End does not clear it, so
        /// each body is logged once per process.
        /// </summary>
        private static readonly HashSet<int> describedBodies = new HashSet<int>();
        /// <summary>
        /// Reused by RefreshItemDisplays, so the component search does not allocate a new list each
        /// time.
        /// </summary>
        private static readonly List<ItemDisplay> displayBuffer = new List<ItemDisplay>();
        /// <summary>
        /// Shared by every SetFade call. It is filled from the renderer first, so properties other
        /// than _Fade survive.
        /// </summary>
        private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private static readonly int fadeId = Shader.PropertyToID("_Fade");

        /// <summary>A set of renderers followed as one piece and faded by its combined coverage.</summary>
        private sealed class FadeGroup
        {
            /// <summary>
            /// Shown in the classification log and the statistics; for a shared parent it becomes
            /// the parent's name.
            /// </summary>
            public string name;
            public bool isItem;
            /// <summary>
            /// Set for an item only when every renderer of the display is headgear; UpdateGroup
            /// then forces it to 0.
            /// </summary>
            public bool headgear;

            /// <summary>Translucent meshes without dither, such as glows; they are measured against half
            /// the thresholds.</summary>
            public bool fx;

            /// <summary>Whether any mesh was drawn last frame, to catch switching on.</summary>
            public bool wasDrawn;

            /// <summary>Switching on was just seen; fade in only once a rendered measurement has
            /// arrived.</summary>
            public bool awaitingMeasure;
            /// <summary>
            /// The display this item group belongs to. Once Unity destroys it, this compares equal
            /// to null and the group is dropped.
            /// </summary>
            public ItemDisplay itemDisplay;
            /// <summary>
            /// Fraction of the 64 pixel wide tile that the group covered in the last readback, from
            /// 0 to 1.
            /// </summary>
            public float coverage;
            /// <summary>
            /// Largest projected box area of the group's renderers, as a fraction of the screen
            /// from 0 to 1.
            /// </summary>
            public float boxCoverage;

            /// <summary>Set once a rendered coverage has been read back for this group.</summary>
            public bool measured;

            public readonly List<FadeRenderer> renderers = new List<FadeRenderer>();
            /// <summary>
            /// 1 is fully shown and 0 fully faded. It moves toward the target at the rates set by
            /// FadeOutTime and FadeInTime.
            /// </summary>
            public float alpha = 1f;
            /// <summary>
            /// Seconds during which fading was enabled for this group; the statistics below are
            /// divided by it.
            /// </summary>
            public float time;
            public float coverageSum;
            public float coverageMax;
            public float fadedTime;
            /// <summary>
            /// Seconds spent per tenth of coverage. For example, coverage 0.37 adds the frame time
            /// to bin 3, and coverage 1.0 is clamped into bin 9.
            /// </summary>
            public readonly float[] histogram = new float[10];
        }

        /// <summary>
        /// One renderer with what is needed to draw it for measurement, fade it, hide it and undo
        /// both.
        /// </summary>
        private sealed class FadeRenderer
        {
            public Renderer renderer;
            public SkinnedMeshRenderer skinned;
            public MeshFilter meshFilter;
            /// <summary>
            /// True only when a mesh was found, through sharedMesh for a skinned renderer or the
            /// MeshFilter for a mesh renderer. Other renderers are never drawn into the tiles.
            /// </summary>
            public bool measurable;
            /// <summary>
            /// Every material has _Fade and the DITHER keyword, so the renderer can be faded
            /// gradually instead of only being hidden.
            /// </summary>
            public bool dither;

            /// <summary>Has no collider, so it can be moved to the layer that is hidden from the own
            /// camera and back.</summary>
            public bool layerSafe;
            /// <summary>
            /// A fade or hide is currently in effect, so Restore must run before the renderer
            /// counts as untouched.
            /// </summary>
            public bool applied;
            /// <summary>
            /// The last hide state that was set. SetHidden acts only when the requested state
            /// differs from it.
            /// </summary>
            public bool hidden;
            /// <summary>
            /// The layer the renderer had before it was moved to hideLayer.
            /// </summary>
            public int originalLayer;

            /// <summary>How many submeshes are drawn for the measurement.</summary>
            public int subMeshCount = 1;
        }

        /// <summary>
        /// Render is switched to Box when resources, the readback or the self check fail. Nothing
        /// in this class switches back to Render.
        /// </summary>
        private enum MeasureMode
        {
            /// <summary>Rendered coverage from the graphics render, the default.</summary>
            Render,

            /// <summary>Projection of the bounding boxes, the fallback.</summary>
            Box
        }

        /// <summary>
        /// Used only in log messages.
        /// </summary>
        private static string bodyName = "";
        private static FadeGroup bodyGroup;
        /// <summary>
        /// The frame on which Classify should run; -1 means no classification is pending.
        /// </summary>
        private static int classifyFrame = -1;
        /// <summary>
        /// Lets OnPreCull run only once per frame, even when the camera culls more than once.
        /// </summary>
        private static int lastFrame = -1;
        /// <summary>
        /// The layer hidden from the own camera. -1 means there is none, and hiding uses
        /// forceRenderingOff.
        /// </summary>
        private static int hideLayer = -1;
        private static MeasureMode mode = MeasureMode.Render;

        /// <summary>
        /// Seconds for alpha to go from 1 to 0. At 60 frames per second each step is 0.0167 / 0.1 ≈
        /// 0.17, so a full fade out takes about six frames.
        /// </summary>
        private const float FadeOutTime = 0.1f;
        /// <summary>
        /// Seconds for alpha to rise from 0 to 1; fading back in is slower than fading out.
        /// </summary>
        private const float FadeInTime = 0.25f;
        /// <summary>
        /// Items use half the weapon thresholds; for example, start 0.3 and full 0.6 become 0.15
        /// and 0.3.
        /// </summary>
        private const float ItemThresholdScale = 0.5f;
        private const string FullBodyLayerName = "FullBody, Override";
        /// <summary>
        /// Hiding the whole model for a skill takes 0.05 s, and showing it again uses FadeInTime.
        /// </summary>
        private const float SkillHideOutTime = 0.05f;
        /// <summary>
        /// A full body animation counts as caused by a skill only if it starts within 0.5 s of that
        /// skill.
        /// </summary>
        private const float SkillAnimationDelay = 0.5f;

        /// <summary>
        /// Forces a skinned renderer to keep updating its bounds off-screen, which Classify and the
        /// box coverage read. Only the first call per renderer records the original value, so a
        /// repeated call cannot overwrite it with true.
        /// </summary>
        private static void OverrideBoundsUpdate(SkinnedMeshRenderer skinned)
        {
            if (skinned == null || boundsOverrides.ContainsKey(skinned))
            {
                return;
            }
            boundsOverrides[skinned] = skinned.updateWhenOffscreen;
            skinned.updateWhenOffscreen = true;
        }

        /// <summary>Sorts the renderers of the model into the body, headgear, weapon groups and renderers
        /// that only follow the weapon's fade.</summary>
        private static void Classify()
        {
            // Without a head transform, the model root stands in for the head center, and the core
            // falls back to that point when there is no body.
            Transform head = session.Head.Transform;
            Vector3 headCenter = head != null ? session.Head.Center : modelTransform.position;
            Vector3 core = body != null ? body.corePosition : headCenter;
            // Duplicates in baseRendererInfos are skipped, so each renderer gets exactly one
            // FadeRenderer below.
            List<Renderer> renderers = new List<Renderer>();
            foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
            {
                if (info.renderer != null && !renderers.Contains(info.renderer))
                {
                    renderers.Add(info.renderer);
                }
            }

            // The body is the skinned mesh whose bounds hold the head, the core and the feet.
            HashSet<Renderer> bodyRenderers = new HashSet<Renderer>();
            // The foot point is lifted 0.1 above the body's foot position, and each bounds is
            // expanded by 0.1 before the test. Without a body, the core stands in for the feet.
            Vector3 feet = body != null ? body.footPosition + Vector3.up * 0.1f : core;
            // Names the rule that picked the body, for the log; it is overwritten whenever a later
            // fallback runs.
            string method = "pose bounds";
            foreach (Renderer renderer in renderers)
            {
                if (renderer is SkinnedMeshRenderer)
                {
                    Bounds bounds = renderer.bounds;
                    bounds.Expand(0.1f);
                    if (bounds.Contains(headCenter) && bounds.Contains(core) && bounds.Contains(feet))
                    {
                        bodyRenderers.Add(renderer);
                    }
                }
            }
            // Only when no skinned mesh held all three points, the test is repeated without the
            // feet.
            if (bodyRenderers.Count == 0)
            {
                method = "pose bounds without feet";
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is SkinnedMeshRenderer)
                    {
                        Bounds bounds = renderer.bounds;
                        bounds.Expand(0.1f);
                        if (bounds.Contains(headCenter) && bounds.Contains(core))
                        {
                            bodyRenderers.Add(renderer);
                        }
                    }
                }
            }

            // Upright meshes centered on the core, such as clothing, are worn around the body.
            float wornRadius = Mathf.Max(0.15f, 0.4f * (body != null ? body.radius : 0.5f));
            // Halfway between core and feet height; for example, core y 1.0 and feet y 0.1 give
            // 0.55. A worn mesh must reach down to it or hold the head.
            float wornBottom = Mathf.Lerp(core.y, feet.y, 0.5f);
            int worn = 0;
            foreach (Renderer renderer in renderers)
            {
                if (!(renderer is SkinnedMeshRenderer) || bodyRenderers.Contains(renderer))
                {
                    continue;
                }
                Bounds bounds = renderer.bounds;
                Vector3 offset = bounds.center - core;
                offset.y = 0f;
                // Skips flat meshes. A box 1 wide, 0.5 tall and 0.3 deep has 0.5 < 0.8 × 1, so it
                // cannot count as worn.
                if (bounds.size.y < 0.8f * Mathf.Max(bounds.size.x, bounds.size.z))
                {
                    continue;
                }
                bounds.Expand(0.1f);
                // Worn means the expanded bounds hold the core, the center lies within wornRadius
                // of the core horizontally, and the mesh reaches below wornBottom or holds the
                // head center.
                if (bounds.Contains(core) && offset.magnitude <= wornRadius &&
                    (bounds.min.y <= wornBottom || bounds.Contains(headCenter)))
                {
                    bodyRenderers.Add(renderer);
                    worn++;
                }
            }
            if (worn > 0)
            {
                method = method + " and " + worn + " worn around the body";
            }

            // Runs only when both bounds passes found nothing. It takes every skinned mesh that is
            // skinned to the head or its parent.
            if (bodyRenderers.Count == 0 && head != null)
            {
                method = "head bone";
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is SkinnedMeshRenderer skinned && UsesBone(skinned, head))
                    {
                        bodyRenderers.Add(renderer);
                    }
                }
            }

            // Last resort: the skinned mesh with the largest bounds volume. The null check lets a
            // first mesh with zero volume still be chosen.
            if (bodyRenderers.Count == 0)
            {
                method = "largest mesh";
                Renderer largest = null;
                float largestVolume = 0f;
                foreach (Renderer renderer in renderers)
                {
                    if (renderer is SkinnedMeshRenderer)
                    {
                        Vector3 size = renderer.bounds.size;
                        float volume = size.x * size.y * size.z;
                        if (largest == null || volume > largestVolume)
                        {
                            largest = renderer;
                            largestVolume = volume;
                        }
                    }
                }
                if (largest != null)
                {
                    bodyRenderers.Add(largest);
                }
            }

            StringBuilder log = new StringBuilder("First person visuals for " + bodyName + ", body by " + method + ":");
            // The body is a single group in baseRendererInfos order; a model with no body
            // renderers ends up with bodyGroup null.
            bodyGroup = new FadeGroup { name = "body" };
            foreach (Renderer renderer in renderers)
            {
                if (bodyRenderers.Contains(renderer))
                {
                    FadeRenderer fr = MakeFadeRenderer(renderer);
                    bodyGroup.renderers.Add(fr);
                    log.Append(" '").Append(renderer.name).Append('\'').Append(Describe(fr));
                }
            }
            if (bodyGroup.renderers.Count == 0)
            {
                bodyGroup = null;
            }

            log.Append("; weapon:");
            int others = 0;
            // Maps a shared parent transform to its weapon group, so rigid meshes under the same
            // parent join one group.
            Dictionary<Transform, FadeGroup> byParent = new Dictionary<Transform, FadeGroup>();
            foreach (Renderer renderer in renderers)
            {
                if (bodyRenderers.Contains(renderer))
                {
                    continue;
                }
                // Body renderers already have their FadeRenderer; every other renderer gets one
                // here. The repeated bounds override is ignored for renderers already recorded.
                FadeRenderer fr = MakeFadeRenderer(renderer);
                others++;
                // The order matters: headgear is checked first, so a headgear mesh without a mesh
                // filter is still hidden rather than following the weapon.
                if (IsHeadgear(renderer))
                {
                    headgear.Add(fr);
                    log.Append(" '").Append(renderer.name).Append("' (headgear, hidden)");
                }
                else if (!fr.measurable)
                {
                    followers.Add(fr);
                    log.Append(" '").Append(renderer.name).Append('\'').Append(Describe(fr));
                }
                else
                {
                    // Rigid meshes under a common parent other than the model make up one weapon.
                    Transform parent = renderer.transform.parent;
                    // Skinned meshes and meshes placed directly under the model root always get a
                    // group of their own.
                    bool shared = fr.skinned == null && parent != null && parent != modelTransform;
                    FadeGroup group;
                    if (!shared || !byParent.TryGetValue(parent, out group))
                    {
                        group = new FadeGroup { name = renderer.name };
                        weaponGroups.Add(group);
                        if (shared)
                        {
                            byParent[parent] = group;
                        }
                    }
                    else if (group.renderers.Count == 1)
                    {
                        group.name = parent.name;
                    }
                    group.renderers.Add(fr);
                }
            }

            foreach (FadeGroup group in weaponGroups)
            {
                // Glow groups are measured against half the thresholds in UpdateFade; this is
                // checked again each time the group switches on.
                group.fx = IsEffectGroup(group);
                log.Append(" '").Append(group.name).Append('\'');
                if (group.renderers.Count > 1)
                {
                    log.Append(" [");
                    for (int i = 0; i < group.renderers.Count; i++)
                    {
                        log.Append(i == 0 ? "" : ", ").Append(group.renderers[i].renderer.name);
                    }
                    log.Append(']');
                }
                // Only the first renderer's dither and collider state is shown for a multi-mesh
                // group.
                log.Append(Describe(group.renderers[0]));
                if (group.fx)
                {
                    log.Append(" (glow)");
                }
                if (!HasDrawable(group))
                {
                    log.Append(" (off)");
                }
            }
            if (others == 0)
            {
                log.Append(" none");
            }

            // Items found here are refreshed every 0.5 s from now on, and statistics are logged
            // every 60 s.
            RefreshItemDisplays();
            nextItemRefresh = Time.time + 0.5f;
            nextStatsLog = Time.time + 60f;

            log.Append("; coverage by ").Append(mode == MeasureMode.Render ? "rendering" : "bounding boxes");
            if (hideLayer >= 0)
            {
                log.Append(", hidden on layer ").Append(hideLayer);
            }
            // Logged only when there is a body and its instance ID is new to describedBodies.
            if (body != null && describedBodies.Add(body.GetInstanceID()))
            {
                Plugin.Log.LogInfo(log.ToString());
            }
        }

        /// <summary>Drops items whose display went away and adds a group for each new item display on
        /// the model.</summary>
        private static void RefreshItemDisplays()
        {
            // Items are refreshed only while a model is tracked.
            if (model == null)
            {
                return;
            }
            // Walks backwards so that RemoveAt does not skip the group after a removed one. The
            // null test uses Unity's equality, which also matches a destroyed display.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                FadeGroup group = items[i];
                if (group.itemDisplay == null)
                {
                    foreach (FadeRenderer fr in group.renderers)
                    {
                        // ReferenceEquals tests the C# reference, not Unity's null, so a skinned
                        // renderer destroyed along with its display is still removed from
                        // boundsOverrides.
                        if (!ReferenceEquals(fr.skinned, null))
                        {
                            boundsOverrides.Remove(fr.skinned);
                        }
                    }
                    itemGroups.Remove(group.itemDisplay);
                    items.RemoveAt(i);
                }
            }

            displayBuffer.Clear();
            // The true argument includes inactive children, so displays that are currently
            // switched off also get a group.
            model.GetComponentsInChildren(true, displayBuffer);
            foreach (ItemDisplay display in displayBuffer)
            {
                // Skips displays without renderer infos and displays that already have a group.
                if (display == null || display.rendererInfos == null || itemGroups.ContainsKey(display))
                {
                    continue;
                }
                FadeGroup group = new FadeGroup { name = display.name.Replace("(Clone)", ""), isItem = true, itemDisplay = display };
                // AND-ed over the displayed renderers; a display with no renderers is not
                // headgear, by the count check below.
                bool allHeadgear = true;
                foreach (CharacterModel.RendererInfo info in display.rendererInfos)
                {
                    if (info.renderer != null)
                    {
                        group.renderers.Add(MakeFadeRenderer(info.renderer));
                        allHeadgear &= IsHeadgear(info.renderer);
                    }
                }
                group.headgear = allHeadgear && group.renderers.Count > 0;
                itemGroups[display] = group;
                items.Add(group);
            }
            displayBuffer.Clear();
        }

        /// <summary>Heads, eyes, hair and anything else that travels with the head bone.</summary>
        private static bool IsHeadgear(Renderer renderer)
        {
            // No session, no head transform or no renderer means no headgear.
            HeadAnchor anchor = session != null ? session.Head : null;
            if (anchor == null || anchor.Transform == null || renderer == null)
            {
                return false;
            }
            // Anything parented under the head bone is headgear, whatever its size.
            if (anchor.Bone != null && renderer.transform.IsChildOf(anchor.Bone))
            {
                return true;
            }

            // Fallback: small and close to the center of the head.
            if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
            {
                return false;
            }
            Bounds bounds = renderer.bounds;
            float radius = anchor.Radius;
            // Example with head radius 0.15: the bounds extents must be under 0.375 long, and the
            // center within 0.225 of the head center.
            return bounds.extents.magnitude < 2.5f * radius &&
                   (bounds.center - anchor.Center).magnitude < 1.5f * radius;
        }

        /// <summary>Whether every mesh of a group is translucent and without dither, as the glow and
        /// reticle shells of effects are.</summary>
        private static bool IsEffectGroup(FadeGroup group)
        {
            // Returns false on the first renderer that dithers, is missing, has no materials, or
            // has a material in queue 2500 or lower, which is Unity's geometry range. Only groups
            // whose every material draws in the transparent range count as glow.
            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.dither || fr.renderer == null)
                {
                    return false;
                }
                Material[] materials = fr.renderer.sharedMaterials;
                if (materials.Length == 0)
                {
                    return false;
                }
                foreach (Material material in materials)
                {
                    if (material == null || material.renderQueue <= 2500)
                    {
                        return false;
                    }
                }
            }
            // An empty group is never a glow group.
            return group.renderers.Count > 0;
        }

        /// <summary>
        /// Log suffix: follows for renderers with no mesh, otherwise the dither state and whether a
        /// collider keeps the layer unchanged.
        /// </summary>
        private static string Describe(FadeRenderer fr)
        {
            if (!fr.measurable)
            {
                return " (follows)";
            }
            string suffix = fr.dither ? " (dither" : " (no dither";
            return fr.layerSafe ? suffix + ")" : suffix + ", collider)";
        }

        /// <summary>
        /// True when the skinned mesh uses the head bone or the bone above it. Callers pass a
        /// non-null head.
        /// </summary>
        private static bool UsesBone(SkinnedMeshRenderer skinned, Transform head)
        {
            Transform neck = head.parent;
            foreach (Transform bone in skinned.bones)
            {
                if (bone != null && (bone == head || bone == neck))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any renderer that is neither skinned nor a mesh renderer keeps measurable, dither and
        /// layerSafe false, so it can only be hidden through forceRenderingOff.
        /// </summary>
        private static FadeRenderer MakeFadeRenderer(Renderer renderer)
        {
            FadeRenderer fr = new FadeRenderer { renderer = renderer, skinned = renderer as SkinnedMeshRenderer };
            Mesh mesh = null;
            if (fr.skinned != null)
            {
                OverrideBoundsUpdate(fr.skinned);
                mesh = fr.skinned.sharedMesh;
            }
            else if (renderer is MeshRenderer)
            {
                fr.meshFilter = renderer.GetComponent<MeshFilter>();
                mesh = fr.meshFilter != null ? fr.meshFilter.sharedMesh : null;
            }

            if (mesh != null)
            {
                fr.measurable = true;
                // At least one submesh is drawn, even when the mesh reports zero.
                fr.subMeshCount = Mathf.Max(1, mesh.subMeshCount);
                fr.dither = MaterialsDither(renderer);

                // A renderer with a collider keeps its layer and is switched off instead.
                fr.layerSafe = renderer.GetComponent<Collider>() == null;
            }
            return fr;
        }

        /// <summary>Whether every material of the renderer supports the dither fade.</summary>
        private static bool MaterialsDither(Renderer renderer)
        {
            // Needs a non-empty material list; a single missing material, or one without the
            // dither support, makes the whole renderer non-dither.
            Material[] materials = renderer.sharedMaterials;
            if (materials.Length == 0)
            {
                return false;
            }
            foreach (Material material in materials)
            {
                if (material == null || !material.HasProperty(fadeId) || !material.IsKeywordEnabled("DITHER"))
                {
                    return false;
                }
                // A material that has _FadeOn set to 0 also counts as not dithering.
                if (material.HasProperty("_FadeOn") && material.GetInt("_FadeOn") == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Writes the fade values again after the model has updated its materials.</summary>
        public static void AfterModelMaterialsUpdated(CharacterModel updated)
        {
            // Only for the tracked model, and not after Fail. Only renderers that currently carry
            // a dither fade are rewritten; headgear is written as 0.
            if (updated != model || failed)
            {
                return;
            }
            foreach (FadeGroup group in weaponGroups)
            {
                ReapplyFade(group);
            }
            if (bodyGroup != null)
            {
                ReapplyFade(bodyGroup);
            }
            foreach (FadeGroup group in items)
            {
                ReapplyFade(group);
            }
            foreach (FadeRenderer fr in headgear)
            {
                if (fr.applied && fr.dither && fr.renderer != null)
                {
                    SetFade(fr, 0f);
                }
            }
        }

        /// <summary>
        /// Writes the same product Apply uses: model fade × group alpha × skill alpha. For example,
        /// 1 × 0.5 × 1 gives _Fade 0.5.
        /// </summary>
        private static void ReapplyFade(FadeGroup group)
        {
            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.applied && fr.dither && fr.renderer != null)
                {
                    SetFade(fr, ModelFade() * group.alpha * modelAlpha);
                }
            }
        }

        /// <summary>
        /// The animator's own culling mode, saved by Begin and written back by End.
        /// </summary>
        private static AnimatorCullingMode animatorCulling;

        /// <summary>Fade of the whole model while a skill animation plays on the full body layer.</summary>
        private static float modelAlpha = 1f;
        /// <summary>
        /// Set by OnSkillExecuted; UpdateSkillHide compares its time with the start of a full body
        /// animation.
        /// </summary>
        private static GenericSkill lastSkill;
        private static float lastSkillTime = -10f;
        /// <summary>
        /// Whether the full body layer was playing on the previous frame, so a start can be told
        /// from a continuation.
        /// </summary>
        private static bool fullBodyPlaying;
        private static bool skillHide;
        private static bool skillStarted;
        /// <summary>
        /// The counts and time below only feed the statistics log.
        /// </summary>
        private static int skillHides;
        private static float skillHiddenTime;
        private static int burstsHidden;
        /// <summary>
        /// Index of the full body layer in the animator; -1 when there is none.
        /// </summary>
        private static int fullBodyLayer = -1;

        /// <summary>
        /// Once set, both stripping and refreshing stop for the rest of the process; End does not
        /// reset it.
        /// </summary>
        private static bool overlaysBroken;
        /// <summary>
        /// Instance IDs of the overlay materials left out; its count is reported, and End clears it
        /// after asking for a rebuild.
        /// </summary>
        private static readonly HashSet<int> strippedOverlays = new HashSet<int>();

        /// <summary>Leaves vertex offset overlays and temporary overlay instances out of the own model
        /// while first person is on.</summary>
        public static void StripOverlays(CharacterModel target)
        {
            // Does nothing after an earlier failure.
            if (overlaysBroken)
            {
                return;
            }
            try
            {
                StripOverlaysFrom(target);
            }
            catch (Exception exception)
            {
                // The rest of the mod does not depend on this.
                overlaysBroken = true;
                Plugin.Log.LogWarning("Leaving flashes out of the own model stopped working: " + exception.Message);
            }
        }

        /// <summary>
        /// With inlining off, the accesses to the model's overlay members are compiled only when
        /// this method is first called, so a failure to resolve them surfaces in the caller's try
        /// block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StripOverlaysFrom(CharacterModel target)
        {
            // Compacts the overlay array in place and keeps the order. Example: [A, V, B], where V
            // has VERTEXOFFSET, becomes [A, B, null] with an active count of 2.
            Material[] overlays = target.currentOverlays;
            // Only the first activeOverlayCount entries are in use, capped at the array length; a
            // null array counts as empty.
            int count = overlays != null ? Mathf.Min(target.activeOverlayCount, overlays.Length) : 0;
            if (count <= 0)
            {
                return;
            }
            List<TemporaryOverlayInstance> temporary = target.temporaryOverlays;
            int active = 0;
            for (int i = 0; i < count; i++)
            {
                Material material = overlays[i];
                if (material != null && (material.IsKeywordEnabled("VERTEXOFFSET") || IsTemporary(temporary, material)))
                {
                    strippedOverlays.Add(material.GetInstanceID());
                    continue;
                }
                overlays[active++] = material;
            }
            for (int i = active; i < count; i++)
            {
                overlays[i] = null;
            }
            target.activeOverlayCount = active;
        }

        /// <summary>
        /// Matches by reference against each temporary overlay's material instance; a null list
        /// never matches.
        /// </summary>
        private static bool IsTemporary(List<TemporaryOverlayInstance> temporary, Material material)
        {
            if (temporary == null)
            {
                return false;
            }
            foreach (TemporaryOverlayInstance instance in temporary)
            {
                if (instance != null && instance.materialInstance == material)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Makes the model rebuild its overlays, which brings back the flashes that were left
        /// out.</summary>
        private static void RefreshOverlays(CharacterModel target)
        {
            // Exceptions are swallowed here and only disable further overlay handling.
            if (overlaysBroken)
            {
                return;
            }
            try
            {
                ForceOverlayUpdate(target);
            }
            catch (Exception)
            {
                overlaysBroken = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ForceOverlayUpdate(CharacterModel target)
        {
            // The model rebuilds its overlays on its next update, which brings back the stripped
            // materials.
            target.forceUpdate = true;
        }

        /// <summary>Remembers the skill that was just executed, so the full body animation it starts can
        /// be judged by it.</summary>
        public static void OnSkillExecuted(GenericSkill skill)
        {
            // skillStarted is consumed by the next UpdateSkillHide, which then re-judges an
            // animation that is already playing.
            lastSkill = skill;
            lastSkillTime = Time.time;
            skillStarted = true;
        }

        /// <summary>
        /// Only counted, for the statistics log.
        /// </summary>
        public static void CountBurst()
        {
            burstsHidden++;
        }

        /// <summary>
        /// Decides once per frame whether the whole model is hidden. A start, or a new skill during
        /// an animation, is re-judged; otherwise the earlier decision stands until the layer stops.
        /// </summary>
        private static void UpdateSkillHide(float deltaTime)
        {
            bool playing = FullBodyAnimationPlaying();
            if (playing && (!fullBodyPlaying || skillStarted))
            {
                // A full body animation that starts shortly after a skill other than the primary hides
                // the model; one that keeps playing keeps its earlier decision.
                bool afterSkill = lastSkill != null && Time.time - lastSkillTime < SkillAnimationDelay;
                bool fromPrimary = afterSkill && IsPrimary(lastSkill);
                // On a fresh start, the model is hidden unless the animation follows the primary
                // within 0.5 s, so an animation with no recent skill also hides. Example: primary
                // at 10.0, layer starts at 10.2, so fromPrimary is true and nothing is hidden.
                // While already playing, a recent non-primary skill hides, and an earlier hide is
                // kept.
                bool hide = fullBodyPlaying ? (skillHide || (afterSkill && !fromPrimary)) : !fromPrimary;
                if (hide && !skillHide)
                {
                    skillHides++;
                }
                skillHide = hide;
            }
            else if (!playing)
            {
                skillHide = false;
            }
            fullBodyPlaying = playing;
            skillStarted = false;

            float target = (skillHide && Settings.HideBodyDuringSkills.Value) ? 0f : 1f;
            // Moves toward the target at 1/0.05 per second going down and 1/0.25 per second going
            // up. With the setting off, the target stays 1, but the decision is still counted.
            modelAlpha = Mathf.MoveTowards(modelAlpha, target, deltaTime / (target < modelAlpha ? SkillHideOutTime : FadeInTime));
            // Time counts as hidden as soon as the model is even slightly faded.
            if (modelAlpha < 0.999f)
            {
                skillHiddenTime += deltaTime;
            }
        }

        private static bool FullBodyAnimationPlaying()
        {
            // No layer, no animator, an inactive animator or an index beyond the layer count means
            // nothing is playing.
            if (fullBodyLayer < 0 || animator == null || !animator.isActiveAndEnabled || fullBodyLayer >= animator.layerCount)
            {
                return false;
            }
            // A layer weighted under one half is not counted, even when clips are on it.
            if (animator.GetLayerWeight(fullBodyLayer) < 0.5f)
            {
                return false;
            }

            // Any clip playing or being blended into on the layer means an action is running on it.
            return animator.GetCurrentAnimatorClipInfoCount(fullBodyLayer) > 0 ||
                   (animator.IsInTransition(fullBodyLayer) && animator.GetNextAnimatorClipInfoCount(fullBodyLayer) > 0);
        }

        private static bool IsPrimary(GenericSkill skill)
        {
            // False without a body or skill locator; otherwise compares with the primary slot by
            // reference.
            SkillLocator skillLocator = body != null ? body.skillLocator : null;
            return skillLocator != null && skill == skillLocator.primary;
        }

        /// <summary>
        /// Set by Begin and cleared by End; Classify and IsHeadgear read its head anchor.
        /// </summary>
        private static FirstPersonSession session;
        private static Animator animator;
        private static CharacterModel model;
        private static Transform modelTransform;
        private static CharacterBody body;
        private static Camera camera;
        /// <summary>
        /// Set by Fail. It stops OnPreCull and AfterModelMaterialsUpdated until Begin clears it.
        /// </summary>
        private static bool failed;

        /// <summary>
        /// Incremented by End. Readbacks requested in an earlier session carry an older value and
        /// are discarded in OnReadback.
        /// </summary>
        private static int generation;
        /// <summary>
        /// The coverage material is attempted only once per process; after a failure, every later
        /// attempt switches to Box.
        /// </summary>
        private static bool renderResourcesTried;
        /// <summary>
        /// Not reset by End, so once rendered coverage has been seen working, later sessions skip
        /// the self check.
        /// </summary>
        private static bool renderVerified;
        /// <summary>
        /// Frames with parts on screen but no rendered coverage; reset by Begin.
        /// </summary>
        private static int checkVisibleFrames;
        private static Material coverageMaterial;
        private static RenderTexture coverageTexture;
        private static CommandBuffer commandBuffer;
        /// <summary>
        /// Height of each tile and of the coverage texture, set from the camera aspect.
        /// </summary>
        private static int tileHeight;
        /// <summary>
        /// Next slot of readbacks to use; it advances after each request.
        /// </summary>
        private static int readbackCursor;
        /// <summary>
        /// First weapon group and first item to put into the next request, so that more than fit
        /// take turns.
        /// </summary>
        private static int weaponCursor;
        private static int itemCursor;

        /// <summary>Starts tracking the model of a first person session: skinned renderers keep updating
        /// their bounds off-screen and the animator keeps animating while the model is not seen.</summary>
        public static void Begin(FirstPersonSession newSession)
        {
            // End runs first, so the changes of a previous session are undone before new ones are
            // made.
            End();
            failed = false;
            session = newSession;
            body = session.Body;
            camera = session.Camera;
            bodyName = session.BodyName;
            hideLayer = session.HideLayer;
            modelTransform = session.Model;
            model = session.CharacterModel;

            // The classification reads baseRendererInfos; a model without it cannot be tracked.
            if (model == null || model.baseRendererInfos == null)
            {
                model = null;
                return;
            }

            // Every skinned renderer keeps updating its bounds from now on, before classification
            // reads those bounds.
            foreach (CharacterModel.RendererInfo info in model.baseRendererInfos)
            {
                if (info.renderer is SkinnedMeshRenderer skinned)
                {
                    OverrideBoundsUpdate(skinned);
                }
            }

            animator = modelTransform.GetComponent<Animator>();
            if (animator != null)
            {
                // The original culling mode is saved before AlwaysAnimate replaces it.
                animatorCulling = animator.cullingMode;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // GetLayerIndex gives -1 when there is no such layer, and FullBodyAnimationPlaying
                // then always reports false.
                fullBodyLayer = animator.GetLayerIndex(FullBodyLayerName);
            }

            // The renderers are classified on the next frame.
            classifyFrame = Time.frameCount + 1;
            checkVisibleFrames = 0;
        }

        /// <summary>Restores the renderers, bounds updates and animator settings that were changed and
        /// forgets the tracked model.</summary>
        public static void End()
        {
            // Statistics are logged before the groups are cleared. The generation is bumped before
            // restoring, so pending readbacks no longer write into these groups.
            LogStats(true);
            generation++;
            // Restoring runs in a try block, so that even if it fails, the clearing below still
            // runs and no old references remain.
            try
            {
                RestoreAll();
                foreach (KeyValuePair<SkinnedMeshRenderer, bool> pair in boundsOverrides)
                {
                    if (pair.Key != null)
                    {
                        pair.Key.updateWhenOffscreen = pair.Value;
                    }
                }
                if (animator != null)
                {
                    animator.cullingMode = animatorCulling;
                }

                // Flashes that were left out of the own model are brought back.
                if (model != null && strippedOverlays.Count > 0)
                {
                    RefreshOverlays(model);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Restoring first person visuals failed: " + exception.Message);
            }
            // Clears every list and session reference, and resets the skill, sway and aim state,
            // so the next Begin starts empty. describedBodies, renderVerified, mode and the
            // coverage resources are kept.
            boundsOverrides.Clear();
            weaponGroups.Clear(); followers.Clear();
            headgear.Clear(); items.Clear(); itemGroups.Clear();
            bodyGroup = null;
            session = null; body = null; model = null; modelTransform = null; animator = null; camera = null;
            classifyFrame = -1;
            lastFrame = -1;
            swayValid = false; swayTime = 0f; swayHead = 0f; swayCamera = 0f;
            modelAlpha = 1f;
            fullBodyLayer = -1;
            fullBodyPlaying = false;
            skillHide = false;
            lastSkill = null;
            lastSkillTime = -10f;
            skillStarted = false;
            skillHides = 0;
            skillHiddenTime = 0f;
            burstsHidden = 0;
            strippedOverlays.Clear();
            aimValid = false;
            aimFrames = 0;
            aimJumps = 0;
            aimTime = 0f;
            aimSum = 0f;
            aimMax = 0f;
            swayMax = 0f;
        }

        /// <summary>
        /// Puts every applied renderer back to the model's own fade and unhides it, and resets
        /// group alphas to 1. Entries whose renderer was destroyed are skipped.
        /// </summary>
        private static void RestoreAll()
        {
            foreach (FadeGroup group in weaponGroups)
            {
                RestoreGroup(group);
            }
            foreach (FadeRenderer fr in followers)
            {
                if (fr.applied && fr.renderer != null)
                {
                    Restore(fr);
                }
            }
            foreach (FadeRenderer fr in headgear)
            {
                if (fr.applied && fr.renderer != null)
                {
                    Restore(fr);
                }
            }
            if (bodyGroup != null) RestoreGroup(bodyGroup);
            foreach (FadeGroup group in items)
            {
                RestoreGroup(group);
            }
        }

        public static void OnQuit()
        {
            // Gives a final statistics summary when the game quits.
            LogStats(true);
        }

        private static void Fail(Exception exception)
        {
            // The full exception, including its stack, goes to the log.
            Plugin.Log.LogError("First person visuals stopped until first person is entered again: " + exception);
            failed = true;
            try
            {
                RestoreAll();
            }
            catch { }
        }

        public static void OnPreCull(Camera cam)
        {
            // Only the session camera drives the update; other cameras return at once.
            if (cam != camera)
            {
                return;
            }

            // Cull and Render happen for the same camera; only evaluate once per frame.
            if (failed || lastFrame == Time.frameCount)
            {
                return;
            }
            // The frame is recorded before the work, so a failing frame is not retried within the
            // same frame.
            lastFrame = Time.frameCount;

            try
            {
                if (model == null)
                {
                    return;
                }

                // Classification waits for the frame Begin asked for; until then nothing is faded.
                if (classifyFrame >= 0)
                {
                    if (Time.frameCount < classifyFrame)
                    {
                        return;
                    }
                    classifyFrame = -1;
                    Classify();
                }

                UpdateFade(cam);
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }

        /// <summary>
        /// The model's own fade is multiplied into every written _Fade, so fading done by the model
        /// itself still shows.
        /// </summary>
        private static float ModelFade()
        {
            return model != null ? model.fade : 1f;
        }

        private static void UpdateFade(Camera cam)
        {
            // The order below matters. Boxes are measured before groups use them, and modelAlpha
            // is updated before Apply reads it. The weapon groups come before the followers that
            // use their alpha, and coverage is requested last, for later frames.
            float deltaTime = Time.deltaTime;

            if (Time.time >= nextItemRefresh)
            {
                nextItemRefresh = Time.time + 0.5f;
                RefreshItemDisplays();
            }

            // The bounding boxes are measured as the fallback and while the rendered coverage has not
            // been verified yet.
            bool fade = Settings.FadeWeapon.Value;
            // Boxes are also measured in Render mode until the rendered coverage has been
            // verified; SelfCheck compares the two.
            if (fade && (mode == MeasureMode.Box || !renderVerified))
            {
                PrepareBox(cam);
                foreach (FadeGroup group in weaponGroups)
                {
                    group.boxCoverage = BoxCoverage(group);
                }
                if (mode == MeasureMode.Box)
                {
                    // In Box mode the body has no box coverage; its update also runs with fading
                    // disabled.
                    if (bodyGroup != null) bodyGroup.boxCoverage = 0f;
                    foreach (FadeGroup group in items)
                    {
                        group.boxCoverage = BoxCoverage(group);
                    }
                }
                else
                {
                    SelfCheck();
                }
            }

            UpdateSkillHide(deltaTime);

            // Items fade at half the thresholds of the weapon.
            float start = Settings.FadeStart.Value;
            // full is kept at least 0.01 above start, so the division in UpdateGroup never reaches
            // zero. For example, start 0.3 and full 0.2 become 0.3 and 0.31.
            float full = Mathf.Max(start + 0.01f, Settings.FadeFull.Value);

            float weaponAlpha = 1f;
            foreach (FadeGroup group in weaponGroups)
            {
                WatchSwitchOn(group, fade);
                // Glow groups use half the thresholds, so they fade at half the coverage of solid
                // parts.
                float scale = group.fx ? 0.5f : 1f;
                UpdateGroup(group, fade, start * scale, full * scale, deltaTime);
                if (!group.fx)
                {
                    // Followers take the lowest solid group alpha; for example, groups at 0.4 and
                    // 0.9 give 0.4. With no solid groups, they stay at 1.
                    weaponAlpha = Mathf.Min(weaponAlpha, group.alpha);
                }
            }
            foreach (FadeRenderer fr in followers)
            {
                if (fr.renderer != null) Apply(fr, weaponAlpha);
            }
            foreach (FadeRenderer fr in headgear)
            {
                if (fr.renderer != null) Apply(fr, 0f);
            }
            if (bodyGroup != null)
            {
                // The body is only faded by rendered coverage, with thresholds of its own.
                UpdateGroup(bodyGroup, fade && mode == MeasureMode.Render, BodyFadeStart, BodyFadeFull, deltaTime);
            }
            foreach (FadeGroup group in items)
            {
                UpdateGroup(group, fade, start * ItemThresholdScale, full * ItemThresholdScale, deltaTime);
            }

            // The draw is issued after this frame's fade has been decided; its result changes the
            // coverage of later frames.
            if (fade && mode == MeasureMode.Render)
            {
                RequestCoverage(cam);
            }

            if (Time.time >= nextStatsLog)
            {
                nextStatsLog = Time.time + 60f;
                LogStats(false);
            }
        }

        /// <summary>
        /// Turns the group's coverage into a target alpha, moves alpha toward it, records
        /// statistics and applies the result to each renderer.
        /// </summary>
        private static void UpdateGroup(FadeGroup group, bool enabled, float start, float full, float deltaTime)
        {
            if (group.headgear)
            {
                // Headgear is fully faded while first person is on.
                group.alpha = 0f;
                foreach (FadeRenderer fr in group.renderers)
                {
                    if (fr.renderer != null) Apply(fr, 0f);
                }
                return;
            }

            // Disabled fading gives coverage 0 and target 1. In Render mode, a group with no
            // readback yet also counts as 0.
            float coverage = !enabled ? 0f
                         : (mode == MeasureMode.Box ? group.boxCoverage : (group.measured ? group.coverage : 0f));
            float target;
            if (coverage <= start)
            {
                target = 1f;
            }
            else if (coverage >= full)
            {
                target = 0f;
            }
            else
            {
                // Linear between the thresholds. Example: start 0.3, full 0.6 and coverage 0.45
                // give 1 − 0.15 / 0.3 = 0.5.
                target = 1f - (coverage - start) / (full - start);
            }

            // A group waiting for its first rendered measurement stays hidden until it arrives, then
            // starts at the measured value.
            if (group.awaitingMeasure)
            {
                // The wait ends when fading is off, the mode is Box, or a measurement has arrived;
                // alpha then jumps straight to the target instead of fading in.
                if (!enabled || mode != MeasureMode.Render || group.measured)
                {
                    group.awaitingMeasure = false;
                    group.alpha = target;
                }
                else
                {
                    target = 0f;
                    group.alpha = 0f;
                }
            }

            // Fading out uses the shorter time, so a part that moves into view disappears faster
            // than it returns.
            float fadeTime = target < group.alpha ? FadeOutTime : FadeInTime;
            group.alpha = Mathf.MoveTowards(group.alpha, target, deltaTime / fadeTime);

            // Statistics are kept only while fading is enabled for the group.
            if (enabled)
            {
                group.time += deltaTime;
                group.coverageSum += coverage * deltaTime;
                if (coverage > group.coverageMax) group.coverageMax = coverage;
                group.histogram[Mathf.Clamp((int)(coverage * 10f), 0, 9)] += deltaTime;
                if (group.alpha < 0.99f) group.fadedTime += deltaTime;
            }

            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.renderer != null) Apply(fr, group.alpha);
            }
        }

        /// <summary>An effect group that is switched on starts hidden until a rendered measurement of it
        /// has arrived.</summary>
        private static void WatchSwitchOn(FadeGroup group, bool enabled)
        {
            // Called once per frame for each weapon group before its update. The step from not
            // drawn to drawn is the switch-on.
            bool drawn = HasDrawable(group);
            if (drawn && !group.wasDrawn)
            {
                // Glow is checked again on switch-on, since the group's materials may have changed
                // while it was off.
                group.fx = IsEffectGroup(group);
                if (group.fx && enabled && mode == MeasureMode.Render)
                {
                    group.awaitingMeasure = true;
                    group.measured = false;
                    group.alpha = 0f;
                }
            }
            group.wasDrawn = drawn;
        }

        private static bool IsDrawn(Renderer renderer)
        {
            // Drawn means the renderer exists, is enabled and is active in the hierarchy.
            return renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy;
        }

        /// <summary>Whether any measurable renderer of the group is drawn.</summary>
        private static bool HasDrawable(FadeGroup group)
        {
            // Renderers without a mesh never count, even when they are drawn.
            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.measurable && IsDrawn(fr.renderer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The body starts fading at 80% coverage and is fully faded at 95%.
        /// </summary>
        private const float BodyFadeStart = 0.80f;
        private const float BodyFadeFull = 0.95f;

        private static void Apply(FadeRenderer fr, float alpha)
        {
            // The skill alpha is multiplied in here, so every group and follower also fades with
            // the whole model.
            alpha *= modelAlpha;
            // A fully shown renderer is restored only if something was applied; otherwise it is
            // left as it is.
            if (alpha >= 0.999f)
            {
                if (fr.applied)
                {
                    Restore(fr);
                }
                return;
            }

            // Dither parts are hidden once they are nearly faded out; parts that cannot be faded that
            // way are hidden below half.
            if (fr.dither)
            {
                SetFade(fr, ModelFade() * alpha);
            }
            // Dither renderers are hidden at 0.02 or less, others at 0.5 or less. Example: alpha
            // 0.3 hides a non-dither mesh, but gives a dither mesh _Fade 0.3 × model fade and
            // keeps it drawn.
            SetHidden(fr, alpha <= (fr.dither ? 0.02f : 0.5f));
            fr.applied = true;
        }

        private static void Restore(FadeRenderer fr)
        {
            // _Fade is reset to the model's own fade only on dither renderers, since the others
            // were never given one.
            if (fr.dither)
            {
                SetFade(fr, ModelFade());
            }
            SetHidden(fr, false);
            fr.applied = false;
        }

        private static void SetFade(FadeRenderer fr, float fade)
        {
            // The existing block is read first, so other per-renderer properties survive the
            // write.
            fr.renderer.GetPropertyBlock(block);
            block.SetFloat(fadeId, fade);
            fr.renderer.SetPropertyBlock(block);
        }

        private static void SetHidden(FadeRenderer fr, bool hide)
        {
            // Only changes of state do any work, so originalLayer is recorded once per hide.
            if (hide == fr.hidden)
            {
                return;
            }
            fr.hidden = hide;
            // Only measurable renderers without a collider that have a hide layer are moved.
            // Moving keeps them drawable by the coverage command buffer.
            if (fr.measurable && fr.layerSafe && hideLayer >= 0)
            {
                GameObject go = fr.renderer.gameObject;
                if (hide)
                {
                    fr.originalLayer = go.layer;
                    go.layer = hideLayer;
                }
                else if (go.layer == hideLayer)
                {
                    go.layer = fr.originalLayer;
                }
            }
            else
            {
                // Renderers with a collider, renderers without a mesh and sessions without a hide
                // layer are switched off instead.
                fr.renderer.forceRenderingOff = hide;
            }
        }

        private static void RestoreGroup(FadeGroup group)
        {
            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.applied && fr.renderer != null) Restore(fr);
            }
            // Alpha goes back to 1 even for renderers that were skipped.
            group.alpha = 1f;
        }
        #region screen coverage

        /// <summary>
        /// Eight tiles of 64 pixels make a 512 pixel wide texture; each tile holds one group.
        /// </summary>
        private const int TileWidth = 64;
        private const int MaxTiles = 8;
        private const int TextureWidth = TileWidth * MaxTiles;
        /// <summary>
        /// Up to six requests can be waiting on the GPU at once.
        /// </summary>
        private static readonly PendingReadback[] readbacks = CreateReadbacks(6);

        /// <summary>
        /// One request in flight: which group each tile holds, the tile height used, and the
        /// session generation.
        /// </summary>
        private sealed class PendingReadback
        {
            public readonly FadeGroup[] mapping = new FadeGroup[MaxTiles];
            public int tiles;
            public int height;
            public int generation;
            public int frame;
            public bool busy;
            public Action<AsyncGPUReadbackRequest> callback;
        }

        private static PendingReadback[] CreateReadbacks(int count)
        {
            PendingReadback[] pending = new PendingReadback[count];
            for (int i = 0; i < count; i++)
            {
                PendingReadback slot = new PendingReadback();
                // Each slot allocates its callback once, capturing the slot, so a request
                // allocates no delegate.
                slot.callback = request => OnReadback(request, slot);
                pending[i] = slot;
            }
            return pending;
        }

        private static Shader FindLoadedShader()
        {
            // The first of these that is loaded and supported is used.
            string[] names = { "Hidden/InternalErrorShader", "Hidden/Internal-Colored", "Unlit/Color" };
            // Searches all loaded shaders for each name in turn; the first name with a loaded,
            // supported shader wins.
            Shader[] loaded = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (string name in names)
            {
                foreach (Shader shader in loaded)
                {
                    if (shader != null && shader.name == name && shader.isSupported)
                    {
                        return shader;
                    }
                }
            }
            return null;
        }

        private static bool EnsureRenderResources(Camera cam)
        {
            // The material and command buffer are created at most once. A later call after a
            // failed attempt only switches to Box.
            if (coverageMaterial == null)
            {
                if (renderResourcesTried)
                {
                    mode = MeasureMode.Box;
                    return false;
                }
                renderResourcesTried = true;
                Shader shader = null;
                try
                {
                    // No shader is looked up without async readback support, which then leads to
                    // the Box fallback.
                    if (SystemInfo.supportsAsyncGPUReadback)
                    {
                        shader = FindLoadedShader();
                    }
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Looking up a shader for screen coverage failed: " + exception.Message);
                }
                if (shader == null)
                {
                    mode = MeasureMode.Box;
                    Plugin.Log.LogWarning("Rendered screen coverage is not available (async readback " + SystemInfo.supportsAsyncGPUReadback + "), using bounding boxes");
                    return false;
                }
                coverageMaterial = new Material(shader)
                {
                    name = "BetterFirstPerson coverage",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Where the shader has them, sets white color, replacing blend, depth write and
                // test, and back face culling.
                SetIfPresent(coverageMaterial, "_Color", 1f);
                SetIfPresent(coverageMaterial, "_SrcBlend", (float)BlendMode.One);
                SetIfPresent(coverageMaterial, "_DstBlend", (float)BlendMode.Zero);
                SetIfPresent(coverageMaterial, "_ZWrite", 1f);
                SetIfPresent(coverageMaterial, "_ZTest", (float)CompareFunction.LessEqual);
                SetIfPresent(coverageMaterial, "_Cull", (float)CullMode.Back);
                commandBuffer = new CommandBuffer() { name = "BetterFirstPerson coverage" };
                Plugin.Log.LogInfo("Screen coverage is drawn with " + shader.name);
            }

            // The tile keeps the camera's aspect. Example: 64 / 1.778 ≈ 36 rows at 16:9; a very
            // narrow aspect is capped at 160 rows, and a wide one at 8.
            int height = Mathf.Clamp(Mathf.RoundToInt(TileWidth / Mathf.Max(0.2f, cam.aspect)), 8, 160);
            // The texture is made again when it is missing, was lost, or the aspect changed its
            // height.
            if (coverageTexture == null || !coverageTexture.IsCreated() || height != tileHeight)
            {
                if (coverageTexture != null)
                {
                    coverageTexture.Release();
                    UnityEngine.Object.Destroy(coverageTexture);
                }
                tileHeight = height;
                // The 16 bit depth buffer serves the depth test of the coverage material.
                coverageTexture = new RenderTexture(TextureWidth, tileHeight, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
                {
                    name = "BetterFirstPerson coverage",
                    hideFlags = HideFlags.HideAndDontSave
                };
                coverageTexture.Create();
            }
            return true;
        }

        private static void SetIfPresent(Material material, string property, float value)
        {
            // Properties the shader lacks are skipped; _Color always gets white, whatever value is
            // passed.
            if (!material.HasProperty(property))
            {
                return;
            }
            if (property == "_Color")
            {
                material.SetColor(property, Color.white);
            }
            else
            {
                material.SetFloat(property, value);
            }
        }

        private static void AddTile(PendingReadback slot, ref int tiles, FadeGroup group)
        {
            // Headgear is hidden regardless of the measurement; a group that is not drawn has no
            // coverage at all.
            if (tiles >= MaxTiles || group.headgear)
            {
                // Full tiles and headgear groups are skipped; groups not drawn are set to zero
                // coverage without taking a tile.
                return;
            }
            if (HasDrawable(group))
            {
                slot.mapping[tiles++] = group;
            }
            else
            {
                group.coverage = 0f;
            }
        }

        /// <summary>Draws the body parts into the tiles of the next readback slot and asks for them back.
        /// Weapons and items rotate through the tiles when there are more than fit. A slot that has not
        /// been read back is reused only after 120 frames.</summary>
        private static void RequestCoverage(Camera cam)
        {
            // Returns when the render resources are missing, and so switches to Box.
            if (!EnsureRenderResources(cam))
            {
                return;
            }

            PendingReadback slot = readbacks[readbackCursor];
            // The next slot is skipped while its readback is waiting; after 120 frames without an
            // answer, it is taken back.
            if (slot.busy)
            {
                if (Time.frameCount - slot.frame < 120)
                {
                    return;
                }
                slot.busy = false;
            }

            int tiles = 0;
            int count = weaponGroups.Count;
            int examined = 0;
            // Weapons stop at seven tiles, so one tile is always left for the body. Example: with
            // ten drawn groups and the cursor at 0, groups 0–6 are drawn and the cursor moves to
            // 7; next time 7, 8, 9, 0, 1, 2, 3 are drawn.
            for (; examined < count && tiles < MaxTiles - 1; examined++)
            {
                AddTile(slot, ref tiles, weaponGroups[(weaponCursor + examined) % count]);
            }
            if (count > 0)
            {
                // The cursor advances by the groups examined, including those skipped as not drawn
                // or headgear.
                weaponCursor = (weaponCursor + examined) % count;
            }
            if (bodyGroup != null)
            {
                AddTile(slot, ref tiles, bodyGroup);
            }

            int itemCount = items.Count;
            examined = 0;
            // Items fill whatever tiles are left, rotating the same way as weapons.
            for (; examined < itemCount && tiles < MaxTiles; examined++)
            {
                AddTile(slot, ref tiles, items[(itemCursor + examined) % itemCount]);
            }
            if (itemCount > 0)
            {
                itemCursor = (itemCursor + examined) % itemCount;
            }

            // Nothing to draw means no request, and the slot stays free.
            if (tiles == 0)
            {
                return;
            }

            commandBuffer.Clear();
            commandBuffer.SetRenderTarget(coverageTexture);
            // Color and depth are cleared to zero, so a nonzero pixel always means something was
            // drawn.
            commandBuffer.ClearRenderTarget(true, true, Color.clear);
            // The tiles use the camera's own view and projection, so each shows the whole camera
            // view shrunk to 64 pixels wide.
            commandBuffer.SetViewProjectionMatrices(cam.worldToCameraMatrix, cam.projectionMatrix);
            for (int i = 0; i < tiles; i++)
            {
                commandBuffer.SetViewport(new Rect(i * TileWidth, 0f, TileWidth, tileHeight));
                foreach (FadeRenderer fr in slot.mapping[i].renderers)
                {
                    // Each submesh is drawn once normally and once with inverted culling, so back
                    // faces cover pixels too and the silhouette does not depend on the winding of
                    // the mesh.
                    if (fr.measurable && IsDrawn(fr.renderer))
                    {
                        for (int subMesh = 0; subMesh < fr.subMeshCount; subMesh++)
                        {
                            commandBuffer.DrawRenderer(fr.renderer, coverageMaterial, subMesh, 0);
                        }
                        commandBuffer.SetInvertCulling(true);
                        for (int subMesh = 0; subMesh < fr.subMeshCount; subMesh++)
                        {
                            commandBuffer.DrawRenderer(fr.renderer, coverageMaterial, subMesh, 0);
                        }
                        commandBuffer.SetInvertCulling(false);
                    }
                }
            }

            // The active render texture is restored around the command buffer.
            RenderTexture previous = RenderTexture.active;
            Graphics.ExecuteCommandBuffer(commandBuffer);
            RenderTexture.active = previous;

            // The slot records what was drawn and when, before the readback is requested.
            slot.tiles = tiles;
            slot.height = tileHeight;
            slot.generation = generation;
            slot.frame = Time.frameCount;
            slot.busy = true;
            readbackCursor = (readbackCursor + 1) % readbacks.Length;
            // The answer arrives in OnReadback through the slot's own callback, on a later frame.
            AsyncGPUReadback.Request(coverageTexture, 0, slot.callback);
        }

        /// <summary>Counts, per tile, the pixels that were drawn and stores the covered fraction.</summary>
        private static void OnReadback(AsyncGPUReadbackRequest request, PendingReadback pending)
        {
            // The slot is freed first, so even a dropped or failed answer makes it reusable.
            pending.busy = false;
            try
            {
                // Answers with an error, or from an earlier session, are ignored.
                if (request.hasError || pending.generation != generation)
                {
                    return;
                }
                // One uint per ARGB32 pixel, in rows 512 pixels wide; a pixel counts when any
                // channel is nonzero.
                NativeArray<uint> data = request.GetData<uint>();
                int height = pending.height;
                // A short buffer for the recorded height is ignored.
                if (data.Length < TextureWidth * height)
                {
                    return;
                }
                // Example: with 36 rows, a tile has 2304 pixels, so 576 covered pixels give
                // coverage 0.25.
                float pixels = TileWidth * height;
                for (int tile = 0; tile < pending.tiles; tile++)
                {
                    int covered = 0;
                    for (int y = 0; y < height; y++)
                    {
                        // Row y of tile t starts at y × 512 + t × 64.
                        int index = y * TextureWidth + tile * TileWidth;
                        int end = index + TileWidth;
                        for (; index < end; index++)
                        {
                            if (data[index] != 0)
                            {
                                covered++;
                            }
                        }
                    }
                    FadeGroup group = pending.mapping[tile];
                    group.coverage = covered / pixels;
                    group.measured = true;
                }
            }
            catch (Exception exception)
            {
                // An exception here switches to bounding boxes for good; it is logged only on the
                // first switch.
                if (mode == MeasureMode.Render)
                {
                    mode = MeasureMode.Box;
                    Plugin.Log.LogWarning("Reading rendered screen coverage failed, using bounding boxes: " + exception.Message);
                }
            }
            finally
            {
                // Clearing the mapping always runs, so the slot holds no group references once it
                // is free.
                Array.Clear(pending.mapping, 0, MaxTiles);
            }
        }

        /// <summary>The rendered numbers are only trusted once a render shows coverage for some part; if
        /// it stays empty for 600 frames while the bounding boxes show parts on screen, the bounding boxes
        /// are used instead.</summary>
        private static void SelfCheck()
        {
            // Runs only in Render mode before verification, and not after verification.
            if (renderVerified)
            {
                return;
            }

            // One measured group with any coverage is enough to verify the rendered numbers.
            bool verified = bodyGroup != null && bodyGroup.measured && bodyGroup.coverage > 0f;
            float boxCoverage = 0f;
            foreach (FadeGroup group in weaponGroups)
            {
                // Only weapon boxes are considered, since item and body boxes are not measured in
                // Render mode.
                boxCoverage = Mathf.Max(boxCoverage, group.boxCoverage);
                verified |= group.measured && group.coverage > 0f;
            }
            foreach (FadeGroup group in items)
            {
                verified |= group.measured && group.coverage > 0f;
            }

            if (verified)
            {
                renderVerified = true;
                Plugin.Log.LogInfo("Rendered screen coverage works (checked against boxes for " + checkVisibleFrames + " frames)");
                return;
            }

            // Only frames where something was really on screen count against it.
            if (boxCoverage < 0.05f)
            {
                return;
            }
            // Needs 600 frames in which a weapon box covered at least 5% of the screen while every
            // reading stayed empty.
            checkVisibleFrames++;
            if (checkVisibleFrames >= 600)
            {
                mode = MeasureMode.Box;
                Plugin.Log.LogWarning("Rendered screen coverage stayed empty while parts were on screen, using bounding boxes instead");
            }
        }

        #endregion



        #region bounding box coverage

        /// <summary>
        /// Shared scratch buffers for the box projection. A box gives at most 8 corners in front
        /// plus 12 edge crossings, 20 points in all.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[8];
        private static readonly Vector2[] points = new Vector2[24];
        private static readonly Vector2[] hull = new Vector2[48];
        private static readonly Vector2[] clipA = new Vector2[64];
        private static readonly Vector2[] clipB = new Vector2[64];
        private static Vector3 boxCameraPosition;
        private static Quaternion boxToCamera;
        private static float boxTanH;
        private static float boxTanV;
        private static float boxNear;

        /// <summary>
        /// Caches the camera's position and inverse rotation, and the tangents of half the vertical
        /// and horizontal field of view, for Project.
        /// </summary>
        private static void PrepareBox(Camera cam)
        {
            Transform camTransform = cam.transform;
            boxCameraPosition = camTransform.position;
            boxToCamera = Quaternion.Inverse(camTransform.rotation);
            boxTanV = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            boxTanH = boxTanV * cam.aspect;
            boxNear = cam.nearClipPlane;
        }

        /// <summary>
        /// A group covers as much as its largest renderer; boxes are not added. A renderer whose
        /// bounds hold the camera is skipped.
        /// </summary>
        private static float BoxCoverage(FadeGroup group)
        {
            float coverage = 0f;
            foreach (FadeRenderer fr in group.renderers)
            {
                if (fr.measurable && IsDrawn(fr.renderer) && !fr.renderer.bounds.Contains(boxCameraPosition))
                {
                    coverage = Mathf.Max(coverage, Coverage(fr));
                }
            }
            return coverage;
        }

        /// <summary>
        /// The part of the screen the renderer's box covers, as the convex hull of its projected corners
        /// clipped to the screen. Edges that cross the near plane are cut there, and the crossing points
        /// take the place of the corners behind it.
        /// </summary>
        private static float Coverage(FadeRenderer fr)
        {
            // No usable box means no coverage.
            if (!FillBox(fr))
            {
                return 0f;
            }

            for (int i = 0; i < 8; i++)
            {
                // Corners are moved into camera space, where z is the distance along the view
                // direction.
                corners[i] = boxToCamera * (corners[i] - boxCameraPosition);
            }

            int count = 0;
            for (int i = 0; i < 8; i++)
            {
                // Corners at or beyond the near plane are projected directly.
                if (corners[i].z >= boxNear)
                {
                    points[count++] = Project(corners[i]);
                }
            }
            // Corners differing in one index bit share an edge. Visiting each edge from its corner
            // with that bit clear covers all 12 edges once.
            for (int i = 0; i < 8; i++)
            {
                for (int bit = 1; bit < 8; bit <<= 1)
                {
                    if ((i & bit) != 0)
                    {
                        continue;
                    }
                    int j = i | bit;
                    float depthA = corners[i].z;
                    float depthB = corners[j].z;
                    if ((depthA >= boxNear) != (depthB >= boxNear))
                    {
                        // The edge is cut where it meets the near plane, and z is set exactly to
                        // the plane to avoid rounding.
                        Vector3 crossing = Vector3.LerpUnclamped(corners[i], corners[j], (boxNear - depthA) / (depthB - depthA));
                        crossing.z = boxNear;
                        points[count++] = Project(crossing);
                    }
                }
            }
            // Fewer than three points enclose no area.
            if (count < 3)
            {
                return 0f;
            }
            int hullCount = ConvexHull(count);
            return hullCount < 3 ? 0f : ClippedArea(hullCount);
        }

        /// <summary>
        /// Fills <see cref="corners"/> with the world space corners of the box to project: the mesh
        /// bounds for mesh renderers, the local bounds around the root bone for skinned renderers when
        /// they fit within the renderer bounds, and the renderer bounds otherwise.
        /// </summary>
        private static bool FillBox(FadeRenderer fr)
        {
            // A mesh renderer uses its mesh bounds turned with the transform, a box tighter than
            // the world-aligned renderer bounds.
            Renderer renderer = fr.renderer;
            if (fr.meshFilter != null && fr.meshFilter.sharedMesh != null)
            {
                FillCorners(fr.meshFilter.sharedMesh.bounds, renderer.transform);
                return true;
            }

            Bounds bounds = renderer.bounds;
            // Bounds of almost zero size give no box at all.
            if (bounds.size.sqrMagnitude < 1e-6f)
            {
                return false;
            }
            if (fr.skinned != null)
            {
                // The local bounds are placed around the root bone, or the renderer's transform
                // when there is no root bone.
                FillCorners(fr.skinned.localBounds, fr.skinned.rootBone != null ? fr.skinned.rootBone : renderer.transform);
                Vector3 min = corners[0];
                Vector3 max = corners[0];
                for (int i = 1; i < 8; i++)
                {
                    min = Vector3.Min(min, corners[i]);
                    max = Vector3.Max(max, corners[i]);
                }
                const float rimTolerance = 0.05f;
                Vector3 rim = new Vector3(rimTolerance, rimTolerance, rimTolerance);
                // The local box is kept when its world corners lie inside the renderer bounds with
                // 0.05 of slack on every side; otherwise the renderer bounds are used.
                if (Vector3.Min(bounds.min, min + rim) == bounds.min && Vector3.Max(bounds.max, max - rim) == bounds.max)
                {
                    // The rotated local box lies within the renderer bounds and is the tighter fit.
                    return true;
                }
            }
            FillCorners(bounds, null);
            return true;
        }

        /// <summary>
        /// Bit 0 picks the x side, bit 1 the y side and bit 2 the z side, so corner 0 is the
        /// minimum and corner 7 the maximum. A null transform leaves the points in world space.
        /// </summary>
        private static void FillCorners(Bounds bounds, Transform transform)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            for (int i = 0; i < 8; i++)
            {
                Vector3 local = new Vector3(center.x + ((i & 1) != 0 ? extents.x : -extents.x),
                                            center.y + ((i & 2) != 0 ? extents.y : -extents.y),
                                            center.z + ((i & 4) != 0 ? extents.z : -extents.z));
                corners[i] = transform != null ? transform.TransformPoint(local) : local;
            }
        }

        private static Vector2 Project(Vector3 point)
        {
            // Maps camera space to viewport coordinates, where the visible screen is 0 to 1 on
            // both axes. Example: z 2, x 1 and tanH 1 give 0.5 + 0.5 × 0.5 = 0.75.
            return new Vector2(0.5f + 0.5f * point.x / (point.z * boxTanH), 0.5f + 0.5f * point.y / (point.z * boxTanV));
        }

        /// <summary>
        /// Sorts the projected points and writes their convex hull into <see cref="hull"/> with the
        /// monotone chain method; returns how many hull points there are.
        /// </summary>
        private static int ConvexHull(int count)
        {
            // Insertion sort by x, then y.
            for (int i = 1; i < count; i++)
            {
                Vector2 point = points[i];
                int j = i - 1;
                while (j >= 0 && (points[j].x > point.x || (points[j].x == point.x && points[j].y > point.y)))
                {
                    points[j + 1] = points[j];
                    j--;
                }
                points[j + 1] = point;
            }

            // The lower hull keeps only points that turn left; the upper hull then comes back the same
            // way from the other end.
            int filled = 0;
            for (int i = 0; i < count; i++)
            {
                // A cross product of zero or less drops the middle point, so points in a straight
                // line are not kept on the hull.
                while (filled >= 2 && Cross(hull[filled - 2], hull[filled - 1], points[i]) <= 0f)
                {
                    filled--;
                }
                hull[filled++] = points[i];
            }
            // The upper pass starts from the second to last point and may not pop into the lower
            // hull; lowerCount marks where that ends.
            int from = count - 2;
            int lowerCount = filled + 1;
            for (; from >= 0; from--)
            {
                while (filled >= lowerCount && Cross(hull[filled - 2], hull[filled - 1], points[from]) <= 0f)
                {
                    filled--;
                }
                hull[filled++] = points[from];
            }
            // The last point written repeats the first, so it is not counted.
            return filled - 1;
        }

        private static float Cross(Vector2 origin, Vector2 a, Vector2 b)
        {
            // Positive when the turn from origin through a to b is counterclockwise, zero when the
            // points are in line.
            return (a.x - origin.x) * (b.y - origin.y) - (a.y - origin.y) * (b.x - origin.x);
        }

        /// <summary>Clips the convex hull against the four screen edges and returns the area of what is
        /// left by the shoelace formula.</summary>
        private static float ClippedArea(int count)
        {
            // Clips against x ≥ 0, x ≤ 1, y ≥ 0 and y ≤ 1 in turn, passing the polygon between the
            // two buffers; it ends in clipA.
            Array.Copy(hull, clipA, count);
            count = ClipEdge(clipA, count, clipB, true, 0f, true);
            count = ClipEdge(clipB, count, clipA, true, 1f, false);
            count = ClipEdge(clipA, count, clipB, false, 0f, true);
            count = ClipEdge(clipB, count, clipA, false, 1f, false);
            if (count < 3)
            {
                return 0f;
            }

            float twiceArea = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector2 a = clipA[i];
                Vector2 b = clipA[(i + 1) % count];
                // Since the screen is the unit square, the area is directly the fraction of the
                // screen covered.
                twiceArea += a.x * b.y - b.x * a.y;
            }
            return Mathf.Abs(twiceArea) * 0.5f;
        }

        private static int ClipEdge(Vector2[] input, int count, Vector2[] output, bool alongX, float bound, bool keepGreater)
        {
            // Starting with the last vertex as the previous one also clips the closing edge of the
            // polygon.
            if (count == 0)
            {
                return 0;
            }
            int filled = 0;
            Vector2 prev = input[count - 1];
            bool prevInside = Inside(prev, alongX, bound, keepGreater);
            for (int i = 0; i < count; i++)
            {
                Vector2 current = input[i];
                bool currentInside = Inside(current, alongX, bound, keepGreater);
                if (currentInside != prevInside)
                {
                    float p = alongX ? prev.x : prev.y;
                    float c = alongX ? current.x : current.y;
                    // Where an edge crosses the bound, the crossing point is added before the
                    // inside vertex.
                    output[filled++] = Vector2.LerpUnclamped(prev, current, (bound - p) / (c - p));
                }
                if (currentInside)
                {
                    output[filled++] = current;
                }
                prev = current;
                prevInside = currentInside;
            }
            return filled;
        }

        private static bool Inside(Vector2 point, bool alongX, float bound, bool keepGreater)
        {
            float coordinate = alongX ? point.x : point.y;
            // Points exactly on the bound count as inside.
            return keepGreater ? coordinate >= bound : coordinate <= bound;
        }

        #endregion

        #region diagnostics
        // Numbers that are logged to show what the configuration values do under play.

        private static float nextItemRefresh;
        /// <summary>
        /// Time of the next periodic statistics log, reset in Classify.
        /// </summary>
        private static float nextStatsLog;

        /// <summary>Head and camera movement; how much of it the smoothing keeps from the camera is
        /// readable from the difference between the two totals.</summary>
        private static bool swayValid;
        /// <summary>
        /// Summed path lengths of the head and camera offsets and the time they cover; dividing
        /// gives speeds for the log.
        /// </summary>
        private static float swayTime, swayHead, swayCamera;
        private static Vector3 lastHeadOffset, lastCameraOffset;

        public static void RecordSway(Vector3 headOffset, Vector3 cameraOffset, float deltaTime)
        {
            // The first call and frames with a step outside 0 to 0.25 s only store the offsets, so
            // a long frame adds no jump.
            if (swayValid && deltaTime > 0f && deltaTime < 0.25f)
            {
                swayHead += (headOffset - lastHeadOffset).magnitude;
                swayCamera += (cameraOffset - lastCameraOffset).magnitude;
                swayTime += deltaTime;
            }
            lastHeadOffset = headOffset;
            lastCameraOffset = cameraOffset;
            swayValid = true;
        }

        // The angle the arms are held at, after the sway: how far the aim moved between consecutive
        // frames is how visibly the arms shake.
        private static bool aimValid;
        /// <summary>
        /// The last yaw, to detect jumps between frames.
        /// </summary>
        private static float lastAimYaw;
        private static int aimFrames;
        private static int aimJumps;
        private static float aimTime, aimSum, aimMax, swayMax;

        public static void RecordAim(float aimYaw, float sway)
        {
            float deltaTime = Time.deltaTime;
            // Frames outside 0 to 0.25 s are ignored completely, including the stored yaw.
            if (deltaTime <= 0f || deltaTime > 0.25f)
            {
                return;
            }
            // DeltaAngle handles wrap-around, so 359 to 1 degrees counts as a 2 degree step and is
            // a jump.
            if (aimValid && Mathf.Abs(Mathf.DeltaAngle(lastAimYaw, aimYaw)) > 1f)
            {
                aimJumps++;
            }
            lastAimYaw = aimYaw;
            aimValid = true;
            aimFrames++;
            aimTime += deltaTime;
            // aimSum is time weighted, so aimSum / aimTime is the average angle over time.
            aimSum += Mathf.Abs(aimYaw) * deltaTime;
            aimMax = Mathf.Max(aimMax, Mathf.Abs(aimYaw));
            swayMax = Mathf.Max(swayMax, Mathf.Abs(sway));
        }

        private static void LogStats(bool final)
        {
            // Nothing is logged when no group exists, less than a second of sway and aim was
            // recorded, and nothing was hidden.
            if (weaponGroups.Count == 0 && items.Count == 0 && bodyGroup == null && swayTime < 1f && aimTime < 1f && skillHides == 0 && burstsHidden == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder("Screen coverage " + (final ? "summary" : "so far") + " for " + bodyName + " (" + (mode == MeasureMode.Render ? "rendered" : "bounding boxes") + ", fade from " + Settings.FadeStart.Value.ToString("0.00") + " to " + Settings.FadeFull.Value.ToString("0.00") + ", items at half, body from " + BodyFadeStart.ToString("0.00") + "):");
            bool any = false;
            foreach (FadeGroup group in weaponGroups)
            {
                any |= AppendStats(sb, group);
            }
            if (bodyGroup != null)
            {
                any |= AppendStats(sb, bodyGroup);
            }
            foreach (FadeGroup group in items)
            {
                // Items that never covered 2% of the tile are left out of the log.
                if (group.coverageMax >= 0.02f)
                {
                    any |= AppendStats(sb, group);
                }
            }
            if (swayTime >= 1f)
            {
                // World units per second are multiplied by 100 and shown as cm/s.
                sb.Append("\n  head movement relative to the body " + (100f * swayHead / swayTime).ToString("0") + " cm/s, reaching the camera " + (100f * swayCamera / swayTime).ToString("0") + " cm/s (stabilization " + Settings.Stabilization.Value.ToString("0.00") + ")");
                any = true;
            }
            if (aimTime >= 1f && aimFrames > 0)
            {
                sb.Append("\n  arms aimed to the side of the body: avg " + (aimSum / aimTime).ToString("0.0") + " deg, max " + aimMax.ToString("0.0") + " deg, jumps over 1 deg in " + (100f * aimJumps / aimFrames).ToString("0.0") + "% of frames; sway up to " + swayMax.ToString("0.0") + " deg (weapon sway " + Settings.WeaponSway.Value.ToString("0.00") + ")");
                any = true;
            }
            if (skillHides > 0 || burstsHidden > 0 || strippedOverlays.Count > 0)
            {
                sb.Append("\n  model hidden for skills that move the whole body " + skillHides + " times, " + skillHiddenTime.ToString("0.0") + " s (" + (fullBodyLayer >= 0 ? "full body layer " + fullBodyLayer : "no full body layer") + "); bursts at the body hidden: " + burstsHidden + "; flashes left out of the model: " + strippedOverlays.Count);
                any = true;
            }
            // A header alone is not logged; at least one line must have been added.
            if (any)
            {
                Plugin.Log.LogInfo(sb.ToString());
            }
        }

        private static bool AppendStats(StringBuilder sb, FadeGroup group)
        {
            // Groups with under a second of recorded time add nothing.
            if (group.time < 1f)
            {
                return false;
            }
            // Items show as item 'name', weapon groups as part 'name', and the body by its name
            // without quotes; then come the averages and the share of faded time.
            sb.Append("\n  ").Append(group.isItem ? "item '" : ReferenceEquals(group, bodyGroup) ? "" : "part '").Append(group.name).Append(group.isItem || !ReferenceEquals(group, bodyGroup) ? "'" : "").Append(": avg " + (group.coverageSum / group.time).ToString("0.00") + " max " + group.coverageMax.ToString("0.00") + ", faded " + (100f * group.fadedTime / group.time).ToString("0") + "% of " + group.time.ToString("0") + " s" + ", % of time per tenth of the screen:");
            foreach (float seconds in group.histogram)
            {
                // One whole percentage per tenth of coverage, from the histogram bins in order.
                sb.Append(' ').Append((100f * seconds / group.time).ToString("0"));
            }
            return true;
        }

        #endregion
    }
}
