using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>
    /// The head to look out of: a transform close to wherever the skull actually is, the position of its eyes
    /// and the size of the sphere around it. Eyes is an empty array, not null, when there are none.
    /// </summary>
    internal sealed class HeadAnchor
    {
        public Transform Transform;
        public Vector3 LocalCenter;
        public float LocalRadius;
        public float FallbackRadius;
        public string Source;
        /// <summary>
        /// The head bone found at or beside the transform, null when there is none.
        /// </summary>
        public Transform Bone;
        public Transform[] Eyes = new Transform[0];

        public Vector3 Center => Transform.TransformPoint(LocalCenter);

        /// <summary>The eyes' distance ahead of a point along a direction, zero when there are no eyes.</summary>
        public float EyesAhead(Vector3 center, Vector3 direction)
        {
            // Zero is the floor, so eyes that sit behind the point never make the result negative.
            var ahead = 0f;
            foreach (var eye in Eyes)
            {
                // The unity bool check skips eye transforms destroyed since the anchor was built.
                if (eye)
                {
                    ahead = Mathf.Max(ahead, Vector3.Dot(eye.position - center, direction));
                }
            }

            return ahead;
        }

        /// <summary>The radius of its collider in world space, or the fallback when it has none.</summary>
        public float Radius
        {
            get
            {
                // Zero or less means no collider was found on the transform in Anchor.
                if (LocalRadius <= 0f)
                {
                    return FallbackRadius;
                }

                var lossyScale = Transform.lossyScale;
                // The largest absolute axis of the lossy scale keeps the sphere covering the head
                // on non-uniform or mirrored scales; a radius of 0.2 under scale (1, 3, 2) gives
                // 0.6.
                return LocalRadius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Max(Mathf.Abs(lossyScale.y), Mathf.Abs(lossyScale.z)));
            }
        }
    }

    /// <summary>
    /// Finds the head of a survivor.
    /// </summary>
    internal static class HeadFinder
    {
        /// <summary>Null only when not even a chest could be found.</summary>
        public static HeadAnchor Find(RoR2.CharacterBody body, Transform model, string configuredPath)
        {
            // The radius scales with the body, so a body radius of 1 gives 0.3, and the clamp
            // keeps it between 0.1 and 0.6 for tiny or huge bodies.
            var fallbackRadius = Mathf.Clamp(body.radius * 0.3f, 0.1f, 0.6f);

            // A path of only spaces is treated as empty, so the search below runs.
            if (!string.IsNullOrEmpty(configuredPath) && configuredPath.Trim().Length > 0)
            {
                var configured = model.Find(configuredPath.Trim());
                if (configured)
                {
                    return Anchor(configured, fallbackRadius, "head path '" + configuredPath.Trim() + "'");
                }

                Plugin.Log.LogWarning("Head path '" + configuredPath + "' is not in " + model.name + ", looking for the head by itself");
            }

            // The weak point is the head in the case of every survivor that has one.
            var hurtBoxGroup = model.GetComponent<RoR2.HurtBoxGroup>();
            if (hurtBoxGroup && hurtBoxGroup.hurtBoxes != null)
            {
                foreach (var box in hurtBoxGroup.hurtBoxes)
                {
                    // The main hurt box is left out, so a body whose sniper target is its main box
                    // falls through to the name searches.
                    if (box && box.isSniperTarget && box != hurtBoxGroup.mainHurtBox)
                    {
                        return Anchor(box.transform, fallbackRadius, "head weak point '" + box.name + "'");
                    }
                }
            }

            // The order of the searches below is the order of preference, from the most head-like
            // transform down to the chest.
            var headCenter = Search(model, name => name == "headcenter");
            if (headCenter)
            {
                return Anchor(headCenter, fallbackRadius, "head center '" + headCenter.name + "'");
            }

            // Names arrive already lowered by Search, so these comparisons are case-insensitive.
            var head = Search(model, name => name == "head" || name == "head_m" || name.EndsWith(":head", StringComparison.Ordinal) || name.EndsWith(" head", StringComparison.Ordinal));
            if (head)
            {
                return Anchor(head, fallbackRadius, "head bone '" + head.name + "'");
            }

            var childLocator = model.GetComponent<ChildLocator>();
            var childLocatorHead = childLocator ? childLocator.FindChild("Head") : null;
            if (childLocatorHead)
            {
                return Anchor(childLocatorHead, fallbackRadius, "model's head '" + childLocatorHead.name + "'");
            }

            var neck = Search(model, name => name == "neck" || name == "neck_m");
            if (neck)
            {
                return Anchor(neck, fallbackRadius, "neck bone '" + neck.name + "'");
            }

            // The chest comes last so that a body with no head still gets an anchor; only after
            // this does Find return null.
            var chest = childLocator ? childLocator.FindChild("Chest") : null;
            if (chest)
            {
                return Anchor(chest, fallbackRadius, "chest '" + chest.name + "'");
            }

            return null;
        }

        private static HeadAnchor Anchor(Transform transform, float fallbackRadius, string source)
        {
            var anchor = new HeadAnchor
            {
                Transform = transform,
                FallbackRadius = fallbackRadius,
                Source = source
            };

            // The first collider found sets the sphere; with none, LocalRadius stays zero and
            // Radius uses the fallback.
            if (transform.TryGetComponent<SphereCollider>(out var sphere))
            {
                anchor.LocalCenter = sphere.center;
                anchor.LocalRadius = sphere.radius;
            }
            else if (transform.TryGetComponent<CapsuleCollider>(out var capsule))
            {
                anchor.LocalCenter = capsule.center;
                anchor.LocalRadius = capsule.radius;
            }
            else if (transform.TryGetComponent<BoxCollider>(out var box))
            {
                anchor.LocalCenter = box.center;
                // Half the smallest side is the largest sphere that fits inside the box, so a 0.4
                // by 0.6 by 0.5 box gives 0.2.
                anchor.LocalRadius = 0.5f * Mathf.Min(box.size.x, Mathf.Min(box.size.y, box.size.z));
            }

            // The bone is looked for separately because the anchor may be a weak point or a centre
            // transform beside the real head bone.
            anchor.Bone = HeadBone(transform);
            anchor.Eyes = FindEyes(anchor.Bone);
            return anchor;
        }

        private static bool IsHeadBoneName(string name)
        {
            // This list also takes "headbone", which the Find search does not.
            var lower = name.ToLowerInvariant();
            return lower == "head" || lower == "head_m" || lower == "headbone" || lower.EndsWith(":head", StringComparison.Ordinal) || lower.EndsWith(" head", StringComparison.Ordinal);
        }

        /// <summary>The bone itself, its parent or a sibling, whichever is the head first, null when none is.</summary>
        private static Transform HeadBone(Transform anchor)
        {
            if (IsHeadBoneName(anchor.name))
            {
                return anchor;
            }

            var parent = anchor.parent;
            if (!parent)
            {
                return null;
            }

            if (IsHeadBoneName(parent.name))
            {
                return parent;
            }

            for (var i = 0; i < parent.childCount; i++)
            {
                var sibling = parent.GetChild(i);
                // The anchor itself was already tested, so it is skipped here.
                if (sibling != anchor && IsHeadBoneName(sibling.name))
                {
                    return sibling;
                }
            }

            return null;
        }

        /// <summary>
        /// The eyes that look out of the head, the lids and brows left out since they move with the
        /// expressions and their sockets do not. Empty when none are found.
        /// </summary>
        private static Transform[] FindEyes(Transform headBone)
        {
            if (!headBone)
            {
                return new Transform[0];
            }

            var eyes = new List<Transform>();
            foreach (var candidate in headBone.GetComponentsInChildren<Transform>(true))
            {
                var name = candidate.name.ToLowerInvariant();
                // Names ending in "_end" are left out along with lids, brows and lashes.
                if (name.Contains("eye") && !name.Contains("lid") && !name.Contains("brow") && !name.Contains("lash") && !name.EndsWith("_end", StringComparison.Ordinal))
                {
                    eyes.Add(candidate);

                    // No more than 16 eyes are taken.
                    if (eyes.Count >= 16)
                    {
                        break;
                    }
                }
            }

            return eyes.ToArray();
        }

        /// <summary>The first transform, breadth-first so nothing deep under an arm gets in the way.</summary>
        internal static Transform Search(Transform root, Func<string, bool> matches)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var transform = queue.Dequeue();
                // The root is never returned, even when its own name matches.
                if (transform != root && matches(transform.name.ToLowerInvariant()))
                {
                    return transform;
                }

                for (var i = 0; i < transform.childCount; i++)
                {
                    queue.Enqueue(transform.GetChild(i));
                }
            }

            return null;
        }
    }
}
