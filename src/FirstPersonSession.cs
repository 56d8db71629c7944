/*
 * Holds one stay in first person: it records every camera, rig, layer and aim-origin value it will
 * change, and End puts them back. Start resolves the model, body name, survivor settings and head,
 * then builds the session and calls Begin. Begin turns off rig fading, removes the hide layer from
 * the camera and hands the session to FirstPersonVisuals. While the session runs, the controller
 * calls AfterRigCameraState after each rig update to set field of view, near clip, aim and weapon
 * pose, and calls OnPreCull right before rendering. Both place the camera at the smoothed head
 * point from Steady and pull it in front of walls. The smoothing state is per session; the logged
 * set is shared by all sessions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>Everything one visit into first person changes, and how to put it back.</summary>
    internal sealed class FirstPersonSession
    {
        /// <summary>
        /// Metres added beyond how far the eye bones sit ahead of the head centre.
        /// </summary>
        private const float EyeClearance = 0.03f;
        /// <summary>
        /// Metres kept beyond the near clip plane when a wall stops the camera.
        /// </summary>
        private const float WallClearance = 0.02f;
        /// <summary>
        /// Smoothing time constant in seconds at full stabilization; lower settings shorten it in
        /// proportion.
        /// </summary>
        private const float SteadyTime = 0.3f;

        public readonly CharacterBody Body;
        public readonly GameObject BodyObject;
        public readonly CameraRigController Rig;
        public readonly Camera Camera;
        public readonly Transform Model;
        public readonly CharacterModel CharacterModel;
        public readonly ChildLocator Locator;
        public readonly HeadAnchor Head;
        public readonly string BodyName;
        public readonly SurvivorSettings Survivor;
        /// <summary>
        /// -1 when no layer could be found, in which case nothing is hidden or restored.
        /// </summary>
        public readonly int HideLayer;

        private readonly EntityStateMachine[] stateMachines;
        private readonly WeaponPose weaponPose;
        private readonly Transform cameraTransform;
        /// <summary>
        /// False when the camera is the rig's own transform; End then leaves its local pose alone.
        /// </summary>
        private readonly bool cameraIsChild;
        private readonly Vector3 cameraLocalPosition;
        private readonly Quaternion cameraLocalRotation;
        private readonly float originalNearClip;
        /// <summary>
        /// The layer is removed only if the camera was drawing it, and only then added back, so End
        /// never turns on a layer that was off.
        /// </summary>
        private readonly bool hideLayerWasDrawn;
        private readonly bool originalFading;
        private readonly Transform aimOrigin;
        private readonly Vector3 aimOriginLocalPosition;
        private readonly AimAnimator aimAnimator;

        /// <summary>
        /// The game's field of view from the latest rig update, written back by End; it stays 0
        /// when no update came, and End then leaves the field of view alone.
        /// </summary>
        private float lastGameFov;
        private bool fovLogged;
        private Vector3 steadyOffset;
        /// <summary>
        /// False until Steady has run once, so the first offset is taken without smoothing.
        /// </summary>
        private bool steadyValid;
        private float steadyTime;

        /// <summary>Where the local player is looking, and so where the body wants to go.</summary>
        public Vector3 ViewForward
        {
            // The camera's forward, which AfterRigCameraState and the controller write into the
            // body's aim direction.
            get { return cameraTransform.forward; }
        }

        private FirstPersonSession(CharacterBody body, CameraRigController rig, Camera camera, Transform model,
            HeadAnchor head, string bodyName, SurvivorSettings survivor)
        {
            Body = body;
            BodyObject = body.gameObject;
            Rig = rig;
            Camera = camera;
            Model = model;
            CharacterModel = model.GetComponent<CharacterModel>();
            Locator = model.GetComponent<ChildLocator>();
            Head = head;
            BodyName = bodyName;
            Survivor = survivor;

            // Captured once; state machines added later are not counted by OwnsStateMachine.
            stateMachines = body.GetComponents<EntityStateMachine>();

            cameraTransform = camera.transform;
            cameraIsChild = cameraTransform != rig.transform;
            cameraLocalPosition = cameraTransform.localPosition;
            cameraLocalRotation = cameraTransform.localRotation;
            originalNearClip = camera.nearClipPlane;
            originalFading = rig.enableFading;
            aimOrigin = body.aimOriginTransform;
            aimOriginLocalPosition = aimOrigin ? aimOrigin.localPosition : Vector3.zero;

            HideLayer = FindHideLayer();
            hideLayerWasDrawn = HideLayer >= 0 && (camera.cullingMask & (1 << HideLayer)) != 0;

            // Built around the head's transform and radius, so WeaponPose can measure from the
            // head.
            weaponPose = WeaponPose.Build(model, head.Transform, Locator, head.Radius);
            aimAnimator = model.GetComponent<AimAnimator>();
        }

        public static FirstPersonSession Start(CharacterBody body, CameraRigController rig)
        {
            Camera camera = rig.sceneCam;
            ModelLocator locator = body.GetComponent<ModelLocator>();
            Transform model = locator ? locator.modelTransform : null;

            if (!camera || !model)
            {
                return null;
            }

            string bodyName = BodyCatalog.GetBodyName(body.bodyIndex);

            if (string.IsNullOrEmpty(bodyName))
            {
                // Falls back to the object's name without Unity's clone suffix, so FooBody(Clone)
                // becomes FooBody.
                bodyName = body.name.Replace("(Clone)", "");
            }

            SurvivorSettings survivor = Settings.ForSurvivor(bodyName);
            // Passes null when the survivor has no settings entry.
            HeadAnchor head = HeadFinder.Find(body, model, survivor != null ? survivor.HeadPath.Value : null);

            if (head == null)
            {
                Plugin.Log.LogWarning("No head found on " + bodyName + ": set its Head Path in the survivor settings");
                return null;
            }

            FirstPersonSession session = new FirstPersonSession(body, rig, camera, model, head, bodyName, survivor);
            // Begin runs only after the constructor has recorded every original value.
            session.Begin();
            return session;
        }

        private void Begin()
        {
            Rig.enableFading = false;

            if (hideLayerWasDrawn)
            {
                Camera.cullingMask &= ~(1 << HideLayer);
            }

            // Written once per body instance across all sessions, because logged is static.
            if (logged.Add(Body.GetInstanceID()))
            {
                Plugin.Log.LogInfo("First person on " + BodyName + ": eyes at " + Head.Source + ", head size " + Head.Radius.ToString("0.000") + " m"
                    + ", head bone " + (Head.Bone ? "'" + Head.Bone.name + "'" : "none")
                    + ", " + Head.Eyes.Length + " eye bones; weapon lowering moves " + weaponPose.Description
                    + (HideLayer >= 0 ? "; faded parts go to layer " + HideLayer : ""));
            }

            FirstPersonVisuals.Begin(this);
        }

        public void End()
        {
            // Each restore step is guarded on its own, so a failure in the visuals or arms still
            // lets the camera and rig be restored.
            try
            {
                FirstPersonVisuals.End();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Restoring the weapon and items failed: " + e.Message);
            }

            try
            {
                weaponPose.Release();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Restoring the arms failed: " + e.Message);
            }

            if (aimOrigin)
            {
                aimOrigin.localPosition = aimOriginLocalPosition;
            }

            // The bool checks skip objects that were destroyed while the session ran.
            if (Camera)
            {
                Camera.nearClipPlane = originalNearClip;

                if (hideLayerWasDrawn)
                {
                    Camera.cullingMask |= 1 << HideLayer;
                }

                if (lastGameFov > 1f)
                {
                    Camera.fieldOfView = lastGameFov;
                }

                if (cameraIsChild)
                {
                    cameraTransform.localPosition = cameraLocalPosition;
                    cameraTransform.localRotation = cameraLocalRotation;
                }
            }

            if (Rig)
            {
                Rig.enableFading = originalFading;
            }
        }

        public bool OwnsStateMachine(EntityStateMachine stateMachine)
        {
            foreach (EntityStateMachine own in stateMachines)
            {
                // Compared by reference, as the controller does with bodies and rigs.
                if ((object)own == (object)stateMachine)
                {
                    return true;
                }
            }

            return false;
        }

        public void AfterRigCameraState(float gameFov)
        {
            // Kept so End can hand the game's own field of view back to the camera.
            lastGameFov = gameFov;

            float baseFov;
            float fov = FieldOfView.Compute(Rig, gameFov, Camera.aspect, out baseFov);
            Camera.fieldOfView = fov;

            // Set from the setting on each update; End restores the value recorded at the start.
            Camera.nearClipPlane = Settings.NearClip.Value;

            if (!fovLogged)
            {
                fovLogged = true;
                Plugin.Log.LogInfo("First person FOV: game " + gameFov.ToString("0.0") + " (base " + baseFov.ToString("0.0")
                    + "), aspect " + Camera.aspect.ToString("0.000") + ", applied vertical " + fov.ToString("0.0")
                    + " = horizontal " + FieldOfView.VerticalToHorizontal(fov, Camera.aspect).ToString("0.0"));
            }

            /*
             * The body is snapped to the camera's yaw only while movement
             * steering is live, and the weapon sways only then.
             */
            float yaw = cameraTransform.eulerAngles.y;

            // Must come before the weapon pose, because the snap result decides whether sway
            // applies.
            bool snapped = FirstPersonController.SnapBodyYaw(this, yaw);

            InputBankTest inputBank = Body ? Body.inputBank : null;

            if (inputBank)
            {
                // Written again after this rig update so the aim matches the camera's current
                // forward.
                inputBank.aimDirection = cameraTransform.forward;
            }

            // Without a snap this frame, the weapon gets no sway.
            float sway = snapped ? Settings.WeaponSway.Value : 0f;

            // Survivors without settings get no weapon lowering.
            weaponPose.Apply(Survivor != null ? Survivor.WeaponLowering.Value : 0f, yaw, sway);
            RecordAim();

            // PlaceCamera runs here and again in OnPreCull, so the camera sits at the head both
            // after the rig moves it and right before rendering.
            PlaceCamera();
        }

        /// <summary>Passes the aim animator's yaw and the weapon's sway on to the diagnostics.</summary>
        /// <remarks>
        /// Fenced off: once reading the aim animator throws, it is not tried
        /// again.
        /// </remarks>
        private void RecordAim()
        {
            // Skipped for good once reading has thrown, and while the animator is missing or
            // disabled.
            if (aimDiagnosticBroken || !aimAnimator || !aimAnimator.enabled)
            {
                return;
            }

            try
            {
                RecordAimFrom(aimAnimator);
            }
            catch (Exception)
            {
                aimDiagnosticBroken = true;
            }
        }

        /// <summary>
        /// NoInlining keeps this access in a separate method, so any exception from reading the
        /// animator, including one raised while the method is compiled, happens inside RecordAim's
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RecordAimFrom(AimAnimator animator)
        {
            FirstPersonVisuals.RecordAim(animator.currentLocalAngles.yaw, weaponPose.SwayDegrees);
        }

        private bool aimDiagnosticBroken;

        /// <summary>Places the camera again right before it renders.</summary>
        public void OnPreCull()
        {
            PlaceCamera();
            // Placement comes first so the visuals see the final camera position.
            FirstPersonVisuals.OnPreCull(Camera);
        }

        /// <summary>
        /// Puts the camera inside a point the controlled body reports for its
        /// head and pulls it back in front of any wall it would be pushed through.
        /// </summary>
        private void PlaceCamera()
        {
            // Leaves the camera where the rig put it if the head transform is gone.
            if (!Head.Transform)
            {
                return;
            }

            Vector3 euler = cameraTransform.eulerAngles;
            float yaw = euler.y;
            // DeltaAngle maps Unity's 0 to 360 pitch onto -180 to 180, so looking up 20 degrees
            // reads -20, not 340.
            float pitch = Mathf.DeltaAngle(0f, euler.x);
            Vector3 head = Head.Center;
            float radius = Head.Radius;

            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The push rises from 0 at 15 degrees down to the full setting at 70 degrees; for
            // example, pitch 42.5 with LookDownPush 0.4 gives 0.4 × 0.5 = 0.2 head radii.
            float down = Mathf.Max(0f, Settings.LookDownPush.Value) * Mathf.Clamp01((pitch - 15f) / 55f);
            float distance = Mathf.Max(0f, Settings.ForwardOffset.Value);

            // With eye bones and an offset set, the camera sits at least just in front of the eyes.
            float ahead = radius * distance;

            if (distance > 0f && Head.Eyes.Length > 0)
            {
                ahead = Mathf.Max(ahead, Head.EyesAhead(head, forward) + EyeClearance);
            }

            // For example, with radius 0.2, ForwardOffset 1, eyes 0.15 ahead and down 0.2: ahead
            // is max(0.2, 0.18) = 0.2, and the total is 0.2 + 0.04 = 0.24 m.
            float forwardDistance = ahead + radius * down;
            // CameraHeight is scaled by 0.01, so a setting of 5 lifts the eye by 0.05.
            float lift = Survivor != null ? Survivor.CameraHeight.Value * 0.01f : 0f;

            Vector3 eye = Steady(head, yaw, radius) + forward * forwardDistance + Vector3.up * lift;
            Vector3 delta = eye - head;
            float deltaLength = delta.magnitude;

            // Skipped when the eye sits at the head centre, where there is no direction to cast.
            if (deltaLength > 0.0001f)
            {
                // The cast reaches past the eye by the near plane plus clearance, so a wall just
                // beyond the eye still pulls the camera back.
                float near = Camera.nearClipPlane + WallClearance;
                Vector3 direction = delta / deltaLength;

                // Triggers are ignored: only solid world geometry stops the camera.
                if (Physics.Raycast(head, direction, out RaycastHit hit, deltaLength + near, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // Pulled back toward the head, in front of the wall.
                    eye = head + direction * Mathf.Max(0f, hit.distance - near);
                }
            }

            cameraTransform.position = eye;

            // The aim origin follows the camera while the body still aims from it.
            if (aimOrigin && Body.aimOriginTransform == aimOrigin)
            {
                // Moved only while the body still aims from the recorded origin; End restores its
                // local position.
                aimOrigin.position = eye;
            }
        }

        /// <summary>
        /// Smooths the head's offset from the model root, taken in the
        /// view's yaw frame, by the stabilization setting.
        /// </summary>
        /// <remarks>
        /// The lag behind the real head is bounded by the head's size.
        /// </remarks>
        private Vector3 Steady(Vector3 center, float yaw, float radius)
        {
            if (!Model)
            {
                steadyValid = false;
                return center;
            }

            Vector3 root = Model.position;
            Quaternion orientation = Quaternion.Euler(0f, yaw, 0f);
            // Taken in the view's yaw frame so turning the view does not count as head motion to
            // smooth.
            Vector3 target = Quaternion.Inverse(orientation) * (center - root);

            float blend = Mathf.Clamp01(Settings.Stabilization.Value);
            float timeNow = Time.time;
            float dt = steadyValid ? timeNow - steadyTime : 0f;

            // On the first call, or with stabilization off, the offset follows the head exactly.
            if (!steadyValid || blend <= 0f)
            {
                steadyOffset = target;
            }
            else
            {
                if (dt > 0f)
                {
                    // Exponential smoothing closes the fraction 1 − e^(−dt/(0.3 × blend)) of the
                    // gap; blend 1 with dt 0.1 closes about 28%.
                    steadyOffset = Vector3.Lerp(steadyOffset, target, 1f - Mathf.Exp(-dt / (SteadyTime * blend)));
                }

                Vector3 lag = steadyOffset - target;
                float span = radius * blend;
                // The lag is limited per axis in head radii scaled by blend; with radius 0.2 and
                // blend 1, x stays within ±0.16, y within -0.08 to 0.16 and z within -0.05 to
                // 0.25.
                lag.x = Mathf.Clamp(lag.x, -0.8f * span, 0.8f * span);
                lag.y = Mathf.Clamp(lag.y, -0.4f * span, 0.8f * span);
                lag.z = Mathf.Clamp(lag.z, -0.25f * span, 1.25f * span);

                steadyOffset = target + lag;
            }

            steadyValid = true;
            steadyTime = timeNow;

            // Nothing is recorded on the first call or when time has not advanced.
            if (dt > 0f)
            {
                FirstPersonVisuals.RecordSway(target, steadyOffset, dt);
            }

            // Rotated back out of the yaw frame and added to the model root as it is at this
            // moment.
            return Model.position + orientation * steadyOffset;
        }

        /// <summary>The game's no-draw layer, otherwise the highest unnamed layer.</summary>
        private static int FindHideLayer()
        {
            int noDraw = LayerIndex.noDraw.intVal;

            // Only an index within Unity's 0 to 31 layer range is used.
            if (noDraw >= 0 && noDraw < 32)
            {
                return noDraw;
            }

            // Layers 0 to 7 are Unity's built-in layers, so the search only covers 8 to 31, from
            // the top down.
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }

            // -1 makes the session skip hiding altogether.
            return -1;
        }

        /// <summary>
        /// Body instance IDs already described in the log.
        /// </summary>
        private static readonly HashSet<int> logged = new HashSet<int>();
    }
}
