using System.Collections.Generic;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>
    /// The muzzle flashes and bursts of the player being played, shrunk or hidden as the settings ask
    /// each time a pooled effect is reset.
    /// </summary>
    internal static class MuzzleFlashes
    {
        /// <summary>
        /// How close to the body, its core or its head a burst has to start to count as the player's own.
        /// </summary>
        private const float BurstReach = 0.3f;

        internal static int adjustedCount;
        private static FirstPersonSession cachedFor;

        public static void Install()
        {
            // Hooking Reset catches every reuse of a pooled effect, not just the first spawn.
            On.RoR2.EffectComponent.Reset += Reset;
        }

        private static void Reset(On.RoR2.EffectComponent.orig_Reset orig, RoR2.EffectComponent self)
        {
            // A pooled component may have been adjusted last time, and is undone here before the
            // current setting decides again.
            MuzzleFlashAdjustment adjustment = null;
            // The counter lets the common case skip the GetComponent lookup when nothing is
            // adjusted anywhere.
            if (adjustedCount > 0)
            {
                adjustment = self.GetComponent<MuzzleFlashAdjustment>();
                if (adjustment)
                {
                    adjustment.Restore();
                }
            }

            // The undo runs before orig so the game's own reset sees the effect at its normal size
            // and with its renderers on.
            orig(self);

            // With no first-person session, nothing is adjusted and the effect stays as the game
            // drew it.
            var session = FirstPersonController.Session;
            if (session == null)
            {
                return;
            }

            if (IsOwnMuzzleFlash(session, self))
            {
                var size = Mathf.Clamp01(Settings.MuzzleFlashSize.Value);
                // Sizes within 0.001 of either end are treated as full size or as hidden, so no
                // scaling is done that would be too small to see.
                if (size >= 0.999f)
                {
                    return;
                }

                // The component found during the undo is reused, so it is not looked up again.
                adjustment = Adjustment(self, adjustment);
                if (size <= 0.001f)
                {
                    adjustment.Hide();
                }
                else
                {
                    adjustment.Shrink(size);
                }

                return;
            }

            if (Settings.HideOwnBursts.Value && IsBurstAtBody(session, self))
            {
                Adjustment(self, adjustment).Hide();
                // Only bursts are counted here; muzzle flashes are not.
                FirstPersonVisuals.CountBurst();
            }
        }

        /// <summary>The one already known, else the object's own, added when it has none.</summary>
        private static MuzzleFlashAdjustment Adjustment(RoR2.EffectComponent effect, MuzzleFlashAdjustment known)
        {
            if (known)
            {
                return known;
            }

            var current = effect.GetComponent<MuzzleFlashAdjustment>();
            return current ? current : effect.gameObject.AddComponent<MuzzleFlashAdjustment>();
        }

        /// <summary>
        /// A burst from the body itself: rooted on it or on nothing, and starting at its core, its
        /// position or its head.
        /// </summary>
        private static bool IsBurstAtBody(FirstPersonSession session, RoR2.EffectComponent effect)
        {
            var data = effect.effectData;
            var body = session.Body;
            if (data == null || !body)
            {
                return false;
            }

            var root = data.rootObject;
            // An effect rooted on nothing can still count, as long as it starts close enough to
            // the body.
            if (root && root != session.BodyObject)
            {
                return false;
            }

            var position = effect.transform.position;
            if (Near(position, body.corePosition) || Near(position, session.BodyObject.transform.position))
            {
                return true;
            }

            var head = session.Head;
            return head != null && head.Transform && Near(position, head.Center);
        }

        private static bool Near(Vector3 a, Vector3 b)
        {
            // Squared distances avoid a square root; a reach of 0.3 compares against 0.09.
            return (a - b).sqrMagnitude < BurstReach * BurstReach;
        }

        /// <summary>
        /// Whether an effect was placed on a model child of the body being played whose name contains
        /// "muzzle". Effects placed on a hurt box are left out.
        /// </summary>
        private static bool IsOwnMuzzleFlash(FirstPersonSession session, RoR2.EffectComponent effect)
        {
            var data = effect.effectData;
            if (data == null || data.rootObject != session.BodyObject || data.modelChildIndexIsHurtBoxIndex)
            {
                return false;
            }

            var childIndex = data.modelChildIndex;
            if (childIndex < 0)
            {
                return false;
            }

            // Child indices belong to one model, so the cache is emptied whenever the session
            // changes.
            if (cachedFor != session)
            {
                cachedFor = session;
                muzzleChildren.Clear();
            }

            if (!muzzleChildren.TryGetValue(childIndex, out var muzzle))
            {
                var name = session.Locator ? session.Locator.FindChildName(childIndex) : null;
                // A missing locator or an unnamed child is cached as not a muzzle as well.
                muzzle = name != null && name.IndexOf("muzzle", System.StringComparison.OrdinalIgnoreCase) >= 0;
                muzzleChildren[childIndex] = muzzle;
            }

            return muzzle;
        }

        private static readonly Dictionary<int, bool> muzzleChildren = new Dictionary<int, bool>();
    }
}
