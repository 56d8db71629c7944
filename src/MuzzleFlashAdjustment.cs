/*
 * Each adjustment records only what it changed: the renderers it switched off, the particle
 * systems whose scaling mode it replaced along with their earlier modes, and the root's earlier
 * scale. Restore puts back exactly those. Hide and Shrink both go through Count, which raises the
 * shared MuzzleFlashes.adjustedCount at most once per component, and Restore or OnDestroy lowers
 * it once. Restore has to run before another Shrink, because Shrink stores the current scale as
 * the one to go back to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>
    /// Makes one muzzle flash disappear or reach the size the player asked for, and undoes all of it when
    /// the pooled object comes back, so that it is drawn normally in third person again. Child particle
    /// systems are switched to hierarchy scaling while shrunk so they follow the scaled root.
    /// </summary>
    internal sealed class MuzzleFlashAdjustment : MonoBehaviour
    {
        /// <summary>
        /// One list is shared by every instance, and it is filled and emptied within a single
        /// Shrink call.
        /// </summary>
        private static readonly List<ParticleSystem> buffer = new List<ParticleSystem>();

        private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        /// <summary>
        /// This list and scalingModes are parallel: scalingModes[i] holds the mode that rescaled[i]
        /// had before it was switched.
        /// </summary>
        private readonly List<ParticleSystem> rescaled = new List<ParticleSystem>();
        private readonly List<ParticleSystemScalingMode> scalingModes = new List<ParticleSystemScalingMode>();
        private Vector3 originalScale;
        private bool scaled;
        /// <summary>
        /// True while this component is included in adjustedCount, which is from the first Hide or
        /// Shrink until Restore or destruction.
        /// </summary>
        private bool counted;

        public void Hide()
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers that are on right now are switched off and recorded, so Restore
                // never turns on one that was already off.
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    hiddenRenderers.Add(renderer);
                }
            }

            Count();
        }

        public void Shrink(float size)
        {
            buffer.Clear();
            GetComponentsInChildren(true, buffer);
            foreach (var child in buffer)
            {
                var main = child.main;
                // Systems that already use hierarchy scaling need no change, and the root's own
                // system is not switched.
                if (main.scalingMode == ParticleSystemScalingMode.Hierarchy || child.transform == transform)
                {
                    continue;
                }

                var holder = child.transform.parent;
                var parentScale = holder ? holder.lossyScale : Vector3.one;
                // With a tolerance of 0.01 per axis, a parent lossyScale of (1, 1.005, 1) counts
                // as unscaled, while (1, 0.5, 1) is skipped.
                if (Mathf.Abs(parentScale.x - 1f) > 0.01f || Mathf.Abs(parentScale.y - 1f) > 0.01f || Mathf.Abs(parentScale.z - 1f) > 0.01f)
                {
                    // A system under a scaled parent is left alone.
                    continue;
                }

                rescaled.Add(child);
                scalingModes.Add(main.scalingMode);
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }

            buffer.Clear();
            originalScale = transform.localScale;
            // For example, a size of 0.4 on a local scale of (2, 2, 2) gives (0.8, 0.8, 0.8).
            transform.localScale = originalScale * size;
            scaled = true;
            Count();
        }

        public void Restore()
        {
            // Only what this component did.
            if (!counted)
            {
                // Nothing has been changed since the last Restore, so the count is not lowered a
                // second time.
                return;
            }

            foreach (var renderer in hiddenRenderers)
            {
                if (renderer)
                {
                    renderer.enabled = true;
                }
            }

            hiddenRenderers.Clear();

            if (scaled)
            {
                transform.localScale = originalScale;
                scaled = false;
            }

            for (var i = 0; i < rescaled.Count; i++)
            {
                // A system may have been destroyed in the meantime; it is skipped, and the index
                // still lines up with scalingModes.
                if (rescaled[i])
                {
                    var main = rescaled[i].main;
                    main.scalingMode = scalingModes[i];
                }
            }

            rescaled.Clear();
            scalingModes.Clear();

            counted = false;
            MuzzleFlashes.adjustedCount--;
        }

        private void Count()
        {
            if (counted)
            {
                return;
            }

            counted = true;
            MuzzleFlashes.adjustedCount++;
        }

        private void OnDestroy()
        {
            // The changes are not undone here, but the count is still lowered so that it does not
            // stay above zero.
            if (!counted)
            {
                return;
            }

            counted = false;
            MuzzleFlashes.adjustedCount--;
        }
    }
}
