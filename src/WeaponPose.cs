using RoR2;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BetterFirstPerson
{
    // Turns a survivor's arms and the weapon in them down around the shoulders, so
    // the weapon takes less of the screen
    sealed class WeaponPose
    {
        // How far the arms trail behind a turn at a sway strength of 1, in degrees
        const float SwayMaxDegrees = 5f;
        /// <summary>
        /// Scales turn speed, in degrees per second, before the tanh limit; at a strength of 1, a
        /// turn of 125 degrees per second gives tanh(1) times 5, about 3.8 degrees of trail.
        /// </summary>
        const float SwayResponse = 0.04f;
        /// <summary>
        /// Time in seconds the trail takes to ease toward its target.
        /// </summary>
        const float SwaySmoothTime = 0.09f;

        // How close to a hand a weapon part has to be to count as held
        readonly float holdDistance;

        // The trail of the arms behind the view's turns
        float swayLastYaw;
        float swayLag;
        float swayVelocity;
        bool swayValid;
        /// <summary>
        /// The frame the trail was last worked out in, so a second Apply in the same frame does not
        /// count the turn twice.
        /// </summary>
        int swayFrame;

        // The parts that are turned, for display
        public string Description { get; }

        // How far the arms trail behind the view right now, in degrees
        public float SwayDegrees => swayValid ? swayLag : 0f;

        readonly List<Part> parts = new List<Part>();
        readonly List<Transform> hands = new List<Transform>();

        WeaponPose(float holdDistance, string description)
        {
            this.holdDistance = holdDistance;
            Description = description;
        }

        // The arms: the chain each hand bone sits in, from just below the spine up to
        // the hand, so the whole arm is lowered instead of turning at the elbow
        public static WeaponPose Build(Transform model, Transform head, ChildLocator locator, float headRadius)
        {
            // The chain of bones down from the head holds the spine and the chest, and
            // is never part of the arms
            HashSet<Transform> spine = new HashSet<Transform>();
            // Includes the head itself and stops at the model, so bones above the model are never
            // part of the spine.
            for (Transform t = head; t; t = t.parent)
            {
                spine.Add(t);
                if (t == model) break;
            }

            List<Transform> hands = new List<Transform>();
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                if (IsHand(t.name) && !hands.Contains(t)) hands.Add(t);
            }

            // The hands the model's child locator names, for models whose hand bones
            // are named otherwise
            if (locator)
            {
                string[] names = { "HandL", "HandR", "Hand" };
                foreach (string name in names)
                {
                    Transform t = locator.FindChild(name);
                    if (t && !hands.Contains(t)) hands.Add(t);
                }
            }

            List<Part> parts = new List<Part>();
            HashSet<Transform> armRoots = new HashSet<Transform>();
            foreach (Transform hand in hands)
            {
                // Arms that share a root are lowered only once.
                Transform root = BranchRoot(hand, spine);
                if (root && armRoots.Add(root))
                {
                    parts.Add(new Part { Transform = root, IsArm = true });
                }
            }

            // The weapon: loose pieces hanging off the spine that are neither body
            // nor gameplay objects
            foreach (Transform node in spine)
            {
                if (node == model) continue;
                for (int i = 0; i < node.childCount; i++)
                {
                    Transform child = node.GetChild(i);
                    if (spine.Contains(child) || armRoots.Contains(child)) continue;

                    string name = child.name.ToLowerInvariant();
                    // Bones starting with "ik" are left out.
                    if (name.StartsWith("ik", StringComparison.Ordinal)) continue;
                    if (Contains(name, bodyWords) || Contains(name, gameplayWords)) continue;

                    Transform[] bones = child.GetComponentsInChildren<Transform>(true);
                    // A piece counts as a weapon by its name, or when it has at least three bones
                    // and one of them is named like a muzzle.
                    if (!Contains(name, weaponWords) && !(bones.Length >= 3 && HasMuzzle(bones))) continue;

                    // Rendered pieces and hit or hurt boxes stay where they are
                    if (child.GetComponent<Renderer>() || child.GetComponentInChildren<HurtBox>(true) || child.GetComponentInChildren<HitBox>(true)) continue;
                    // Only the first 64 bones are checked for being held, which keeps IsHeld's
                    // distance checks per frame bounded.
                    if (bones.Length > 64) Array.Resize(ref bones, 64);

                    bool arm = Contains(name, armWords);
                    // A weapon that is named like an arm also counts as an arm root.
                    if (arm) armRoots.Add(child);
                    parts.Add(new Part { Transform = child, Bones = bones, IsArm = arm });
                }
            }

            StringBuilder description = new StringBuilder();
            foreach (Part part in parts)
            {
                description.Append(description.Length == 0 ? "" : ", ").Append('\'').Append(part.Transform.name).Append('\'');
                if (!part.IsArm) description.Append(" (while held)");
            }

            // A weapon counts as held within 2.5 head radii of a hand, and never less than 0.2 m;
            // for example, a head radius of 0.12 gives 0.3 m.
            WeaponPose pose = new WeaponPose(Mathf.Max(0.2f, headRadius * 2.5f),
                                             armRoots.Count == 0 ? "no arms found" : description.ToString());
            pose.parts.AddRange(parts);
            pose.hands.AddRange(hands);
            return pose;
        }

        public void Apply(float degrees, float yaw, float sway)
        {
            // Earlier changes are undone first, so the game's pose for this frame is the base and
            // the turn never adds up over frames.
            foreach (Part part in parts) TakeBack(part);

            float lag = SwayLag(yaw, sway);
            // The lag is worked out before this early return, so the sway keeps following the view
            // even when nothing is turned.
            if (degrees <= 0.01f && Mathf.Abs(lag) < 0.01f) return;

            // The arms turn around the middle of their roots
            Vector3 pivot = Vector3.zero;
            int arms = 0;
            foreach (Part part in parts)
            {
                if (!part.IsArm || !part.Transform) continue;
                pivot += part.Transform.position;
                arms++;
            }
            // With no arm left the pose does nothing, and loose weapon parts are never turned
            // alone.
            if (arms == 0) return;
            pivot /= arms;

            // Down around the view's sideways axis, then trailing around the vertical
            Quaternion rotation = Quaternion.AngleAxis(lag, Vector3.up) *
                                  Quaternion.AngleAxis(degrees, Quaternion.Euler(0f, yaw, 0f) * Vector3.right);

            // What is held is settled before anything moves, since the hands move with the arms.
            List<Part> turned = parts.FindAll(part => part.IsArm || IsHeld(part));
            foreach (Part part in turned)
            {
                Transform t = part.Transform;
                if (!t) continue;

                // The base is stored right before the move, so TakeBack can restore the game's
                // pose.
                part.BaseLocalPosition = t.localPosition;
                part.BaseLocalRotation = t.localRotation;

                // Turns about the pivot in world space, so the part stays attached at the
                // shoulders while the whole arm swings.
                t.SetPositionAndRotation(pivot + rotation * (t.position - pivot), rotation * t.rotation);

                part.AppliedLocalPosition = t.localPosition;
                part.AppliedLocalRotation = t.localRotation;
                part.Applied = true;
            }
        }

        public void Release()
        {
            foreach (Part part in parts) TakeBack(part);
            // The next Apply starts the trail again from zero, with no jump from the yaw it had
            // before release.
            swayValid = false;
        }

        // The angle the arms trail behind the view's turn, eased back after the
        // turn. Worked out once per frame
        float SwayLag(float yaw, float strength)
        {
            float deltaTime = Time.deltaTime;
            if (!swayValid)
            {
                swayLastYaw = yaw;
                swayLag = 0f;
                swayVelocity = 0f;
                swayValid = true;
                swayFrame = Time.frameCount;
                return 0f;
            }

            // A paused frame with zero delta time keeps the current lag and avoids dividing by
            // zero.
            if (deltaTime <= 0f || swayFrame == Time.frameCount) return swayLag;
            swayFrame = Time.frameCount;

            // DeltaAngle wraps the turn into -180 to 180 degrees, so crossing 0 and 360 does not
            // count as a full turn.
            float yawVelocity = Mathf.DeltaAngle(swayLastYaw, yaw) / deltaTime;
            swayLastYaw = yaw;

            float limit = SwayMaxDegrees * Mathf.Max(0f, strength);
            // tanh keeps the target inside plus or minus the limit at any turn speed, and the
            // minus sign makes the arms trail against the direction of the turn.
            float target = limit > 0.01f ? -limit * (float)Math.Tanh(yawVelocity * SwayResponse / limit) : 0f;
            swayLag = Mathf.SmoothDamp(swayLag, target, ref swayVelocity, SwaySmoothTime, float.PositiveInfinity, deltaTime);
            return swayLag;
        }

        // Puts a part back where the game had it, unless something else moved it
        // since the pose was applied
        static void TakeBack(Part part)
        {
            if (!part.Applied) return;
            part.Applied = false;

            Transform t = part.Transform;
            // A part that was destroyed, or that something else moved after the pose was applied,
            // is left as it is.
            if (!t || t.localPosition != part.AppliedLocalPosition || t.localRotation != part.AppliedLocalRotation) return;

            t.localPosition = part.BaseLocalPosition;
            t.localRotation = part.BaseLocalRotation;
        }

        // A weapon part is turned with the arms only while one of its bones is near
        // a hand
        bool IsHeld(Part part)
        {
            float reach = holdDistance * holdDistance;
            foreach (Transform hand in hands)
            {
                if (!hand) continue;
                Vector3 origin = hand.position;
                foreach (Transform bone in part.Bones)
                {
                    // Squared distances avoid a square root for every bone.
                    if (bone && (bone.position - origin).sqrMagnitude < reach) return true;
                }
            }
            return false;
        }

        // The bone where the chain from a hand joins the spine, the top of the arm,
        // or null if it never does
        static Transform BranchRoot(Transform t, HashSet<Transform> spine)
        {
            if (spine.Contains(t)) return null;
            while (t.parent && !spine.Contains(t.parent)) t = t.parent;
            // A chain that reaches the top of the hierarchy without meeting the spine gives null.
            return t.parent ? t : null;
        }

        // Hand bone names as the game's models spell them
        static bool IsHand(string name)
        {
            // Underscores and spaces are read as dots, so "Hand_L", "hand l" and "hand.l" all
            // match.
            string n = name.ToLowerInvariant().Replace('_', '.').Replace(' ', '.');
            return n == "hand" || n == "hand.l" || n == "hand.r" || n == "l.hand" || n == "r.hand" ||
                   n == "handl" || n == "handr" || n == "hand.left" || n == "hand.right" ||
                   n == "left.hand" || n == "right.hand" || n.EndsWith(":lefthand", StringComparison.Ordinal) ||
                   n.EndsWith(":righthand", StringComparison.Ordinal);
        }

        // A weapon or gadget, by its bones, since its own object is sometimes named
        // nothing like one
        static bool HasMuzzle(Transform[] bones)
        {
            foreach (Transform bone in bones)
            {
                if (bone.name.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Whether the name holds any of the words
        static bool Contains(string name, string[] words)
        {
            foreach (string word in words)
            {
                if (name.Contains(word)) return true;
            }
            return false;
        }

        // Names of weapons and gadgets
        static readonly string[] weaponWords = { "gun", "weapon", "bow", "rifle", "blade", "sword", "mech", "cannon", "tool", "shield", "staff", "spear", "axe", "hammer", "launcher", "pistol", "club", "knife" };

        // Names of arm pieces that hang off the spine themselves
        static readonly string[] armWords = { "arm", "shoulder", "clav" };

        // Names of gameplay objects, which are never moved
        static readonly string[] gameplayWords = { "hitbox", "hurtbox", "collision", "trigger" };

        // Names of body parts that are not arms
        static readonly string[] bodyWords = { "thigh", "pelvis", "hip", "leg", "calf", "foot", "neck", "head", "cloth", "coat", "cape", "scarf", "hair", "jiggle", "belt", "pack", "tail", "wing", "jet", "light" };

        sealed class Part
        {
            public Transform Transform;
            public bool IsArm;

            // The bones of a weapon part, checked for being near a hand
            public Transform[] Bones;

            // Where the game had the part before the pose was applied
            public bool Applied;
            public Vector3 BaseLocalPosition;
            public Quaternion BaseLocalRotation;

            // Where the pose put the part, so a move made by anything else in
            // between is never undone
            public Vector3 AppliedLocalPosition;
            public Quaternion AppliedLocalRotation;
        }
    }
}
