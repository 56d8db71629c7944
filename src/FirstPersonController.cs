/*
 * Decides each frame whether the first local player's camera should be in first person, and owns
 * the single live FirstPersonSession. Install attaches the hooks. PlayerUpdate starts, ends or
 * restarts the session whenever the wanted state, the body or the rig changes. The other hooks
 * pass camera state, pre-cull, model and skill events to the session or to FirstPersonVisuals, but
 * only when they concern that session's rig, camera, model or body. An exception in the session's
 * per-frame work goes to Fail, which ends the session and records the body so it is not restarted
 * until the key is pressed or the body changes. HandleMovements stamps the time it last steered
 * the body, and SnapBodyYaw reads that stamp to decide whether the camera may turn the body
 * directly.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using EntityStates;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterFirstPerson
{
    /// <summary>Turns the camera on and off, and drives a running session.</summary>
    internal static class FirstPersonController
    {
        /// <summary>Where the player wants to be, kept while bodies come and go.</summary>
        private static bool wanted;
        /// <summary>
        /// Compared by reference only, so a respawned body is noticed even if Unity would treat the
        /// old one as destroyed.
        /// </summary>
        private static CharacterBody lastBody;
        /// <summary>
        /// The body on which starting or running failed; it blocks automatic restarts until the
        /// toggle key is pressed or a different body appears.
        /// </summary>
        private static CharacterBody failedBody;

        /// <summary>
        /// Null whenever first person is off; StartSession sets it, and EndSession clears it before
        /// anything else.
        /// </summary>
        public static FirstPersonSession Session { get; private set; }

        /// <summary>
        /// Registers the hooks that feed every other method here; ending the session when a run is
        /// destroyed keeps a session from outliving its run.
        /// </summary>
        public static void Install()
        {
            On.RoR2.PlayerCharacterMasterController.Update += PlayerUpdate;
            On.RoR2.CameraRigController.SetCameraState += SetCameraState;
            On.EntityStates.GenericCharacterMain.HandleMovements += HandleMovements;
            On.RoR2.CharacterModel.UpdateMaterials += UpdateMaterials;
            On.RoR2.CharacterModel.UpdateOverlays += UpdateOverlays;
            On.RoR2.GenericSkill.OnExecute += SkillExecuted;
            Camera.onPreCull += PreCull;
            Run.onRunDestroyGlobal += (run) => EndSession();
            Application.quitting += FirstPersonVisuals.OnQuit;
        }

        /// <summary>
        /// Decides every frame whether first person should be on, and gives
        /// the controlled body its new aim direction while it is.
        /// </summary>
        private static void PlayerUpdate(On.RoR2.PlayerCharacterMasterController.orig_Update orig, PlayerCharacterMasterController self)
        {
            // The original runs first, so the master and body read below are current for this
            // frame.
            orig(self);

            NetworkUser networkUser = self.networkUser;
            LocalUser localUser = networkUser != null ? networkUser.localUser : null;

            // Only the first local user is handled, so other split-screen players keep the normal
            // camera.
            if (localUser == null || localUser != LocalUserManager.GetFirstLocalUser())
            {
                return;
            }

            CameraRigController rig = networkUser.cameraRigController;

            if (!rig)
            {
                return;
            }

            CharacterMaster master = self.master;
            CharacterBody body = master ? master.GetBody() : null;

            /*
             * The rig outlives respawns, so a change of body is noticed
             * here. Unless the setting says to remember it, a new body
             * starts in third person.
             */
            if (body && (object)body != (object)lastBody)
            {
                // The very first body keeps the wanted flag because lastBody is still null; each
                // later body clears it unless RememberFirstPerson is set.
                if ((object)lastBody != null && !Settings.RememberFirstPerson.Value)
                {
                    wanted = false;
                }

                lastBody = body;
                // A new body gets a fresh chance even if the previous one failed.
                failedBody = null;
            }

            if (ToggleKeyPressed() && !PauseManager.isPaused && !IsTyping(localUser))
            {
                // When first person is possible, the key toggles on whether a session runs. For
                // example, if wanted is true but no session exists because of an earlier failure,
                // pressing sets wanted to true again and retries. When it is not possible, such as
                // while dead, the key just flips the flag, so the press takes effect later.
                wanted = body && CanRun(body, rig) ? Session == null : !wanted;
                failedBody = null;
            }

            bool shouldRun = wanted && body && body != failedBody && CanRun(body, rig);

            FirstPersonSession session = Session;

            // A session belongs to one body and one rig; if either changes, or first person should
            // stop, the session ends here so a new one can start in the same frame.
            if (session != null && (!shouldRun || (object)session.Body != (object)body || (object)session.Rig != (object)rig))
            {
                EndSession();
                session = null;
            }

            if (session == null && shouldRun)
            {
                session = StartSession(body, rig);

                if (session == null)
                {
                    // Recorded so a failed start is not retried on every frame.
                    failedBody = body;
                }
            }

            if (session == null)
            {
                return;
            }

            InputBankTest inputBank = body.inputBank;

            if (inputBank)
            {
                // Aim follows the camera's forward on each update while a session runs.
                inputBank.aimDirection = session.ViewForward;
            }

            if (Settings.BodyRotation.Value == BodyTurning.Smart)
            {
                // Renews the body's aim timer with 0.2 seconds on each update, so it keeps being
                // refreshed for as long as the session lasts in Smart mode.
                body.SetAimTimer(0.2f);
            }
        }

        /// <summary>True when the controlled body is something first person should happen to.</summary>
        private static bool CanRun(CharacterBody body, CameraRigController rig)
        {
            // This is checked for a running session too, so death, a camera override, a hiding
            // seat or an emote ends first person on the next update.
            HealthComponent health = body.healthComponent;

            if (!health || !health.alive)
            {
                return false;
            }

            /*
             * Only while the rig follows the body itself and nothing
             * overrides the camera.
             */
            if ((object)rig.target != (object)body.gameObject || rig.hasOverride)
            {
                return false;
            }

            VehicleSeat seat = body.currentVehicle;

            // Seats that hide their passenger, and the survivor pod, leave the camera in third
            // person.
            if (seat && (seat.hidePassenger || seat.isSurvivorPod))
            {
                return false;
            }

            // The emote check comes last because it may have to reflect into another plugin.
            if (Settings.ThirdPersonWhileEmoting.Value && EmotesSupport.IsLocalEmotePlaying())
            {
                return false;
            }

            return true;
        }

        private static bool ToggleKeyPressed()
        {
            KeyboardShortcut shortcut = Settings.ToggleKey.Value;
            KeyCode main = shortcut.MainKey;

            // KeyDown on the main key gives one toggle per press, and KeyCode.None disables the
            // toggle entirely.
            if (main == KeyCode.None || !UnityInput.Current.GetKeyDown(main))
            {
                return false;
            }

            // Modifiers only need to be held down; held keys that are not listed do not block the
            // toggle.
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!UnityInput.Current.GetKey(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True while focus is in a text field, so typing does not toggle
        /// the camera.
        /// </summary>
        /// <remarks>
        /// Both TextMeshPro's TMP_InputField and Unity's own InputField are
        /// checked.
        /// </remarks>
        private static bool IsTyping(LocalUser localUser)
        {
            EventSystem events = localUser.eventSystem;
            GameObject selected = events ? events.currentSelectedGameObject : null;

            if (!selected)
            {
                return false;
            }

            // TextMeshPro's field is checked first; either kind of focused field counts as typing.
            TMP_InputField tmp = selected.GetComponent<TMP_InputField>();

            if (tmp && tmp.isFocused)
            {
                return true;
            }

            InputField ui = selected.GetComponent<InputField>();

            return ui && ui.isFocused;
        }

        private static FirstPersonSession StartSession(CharacterBody body, CameraRigController rig)
        {
            try
            {
                // Start returns null without throwing when the camera, model or head is missing,
                // so both that case and an exception leave Session null and return null.
                Session = FirstPersonSession.Start(body, rig);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("First person could not start: " + e);
                Session = null;
            }

            return Session;
        }

        public static void EndSession()
        {
            FirstPersonSession session = Session;
            // Session is cleared before End runs, so hooks fired during restoring, or an exception
            // from End, never see a half-ended session.
            Session = null;

            if (session == null)
            {
                return;
            }

            try
            {
                session.End();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Leaving first person failed: " + e);
            }
        }

        private static void Fail(Exception exception)
        {
            Plugin.Log.LogError("First person stopped after an error, press the key to try again: " + exception);
            // The failing body is captured before EndSession clears Session.
            failedBody = Session != null ? Session.Body : null;
            EndSession();
        }

        private static void SetCameraState(On.RoR2.CameraRigController.orig_SetCameraState orig, CameraRigController self, CameraState cameraState)
        {
            // Runs after the rig has written its state, so the session's field of view and camera
            // position replace what the rig just set.
            orig(self, cameraState);

            FirstPersonSession session = Session;

            if (session == null || (object)session.Rig != (object)self)
            {
                return;
            }

            try
            {
                // The rig's fov is the game's own value, including any widening, which FieldOfView
                // compares against the base value.
                session.AfterRigCameraState(cameraState.fov);
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        private static void PreCull(Camera camera)
        {
            FirstPersonSession session = Session;

            // Unity calls this for every camera; only the session's camera is handled.
            if (session == null || (object)session.Camera != (object)camera)
            {
                return;
            }

            try
            {
                session.OnPreCull();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>Catches renderers that rebuild their material lists after ours was swapped out.</summary>
        private static void UpdateMaterials(On.RoR2.CharacterModel.orig_UpdateMaterials orig, CharacterModel self)
        {
            orig(self);

            if (Session != null)
            {
                // Runs for every model, not only the session's, and leaves it to
                // FirstPersonVisuals to decide what applies.
                FirstPersonVisuals.AfterModelMaterialsUpdated(self);
            }
        }

        /// <summary>Strips the first person body's own overlays while the setting asks for it.</summary>
        private static void UpdateOverlays(On.RoR2.CharacterModel.orig_UpdateOverlays orig, CharacterModel self)
        {
            orig(self);

            FirstPersonSession session = Session;

            if (session != null && (object)self == (object)session.CharacterModel && Settings.HideOwnBursts.Value)
            {
                FirstPersonVisuals.StripOverlays(self);
            }
        }

        /// <summary>Tells the visuals when the first person body uses a skill.</summary>
        private static void SkillExecuted(On.RoR2.GenericSkill.orig_OnExecute orig, GenericSkill self)
        {
            orig(self);

            FirstPersonSession session = Session;

            // Skills used by other characters are ignored.
            if (session != null && (object)self.characterBody == (object)session.Body)
            {
                FirstPersonVisuals.OnSkillExecuted(self);
            }
        }

        /// <summary>
        /// Steers the body toward where the camera looks once the main state
        /// has handled its own movement, while the body is set to always turn.
        /// </summary>
        private static void HandleMovements(On.EntityStates.GenericCharacterMain.orig_HandleMovements orig, GenericCharacterMain self)
        {
            orig(self);

            FirstPersonSession session = Session;

            // Only state machines on the session's body pass, so other characters' movement is
            // untouched.
            if (session == null || Settings.BodyRotation.Value != BodyTurning.FollowCamera
                || !session.OwnsStateMachine(self.outer))
            {
                return;
            }

            CharacterBody body = session.Body;
            CharacterDirection direction = body ? body.characterDirection : null;
            InputBankTest bank = body ? body.inputBank : null;

            if (!direction || !bank)
            {
                return;
            }

            Vector3 facing = bank.aimDirection;
            // Flattened to the horizontal plane; looking nearly straight up or down leaves almost
            // nothing. For example, aim (0, 1, 0.005) flattens to a squared length of 0.000025 and
            // steering is skipped.
            facing.y = 0f;

            if (facing.sqrMagnitude < 0.0001f)
            {
                return;
            }

            direction.moveVector = facing.normalized;
            // Physics time, because HandleMovements runs in the physics step and SnapBodyYaw
            // compares against fixedDeltaTime.
            lastSteerTime = Time.fixedTime;
        }

        /// <summary>
        /// Starting at -1 keeps SnapBodyYaw off until the first steer.
        /// </summary>
        private static float lastSteerTime = -1f;

        /// <summary>
        /// Turns the body to the camera's yaw right away, but only while
        /// HandleMovements has steered it within the last two physics steps.
        /// </summary>
        internal static bool SnapBodyYaw(FirstPersonSession session, float yaw)
        {
            // With a 0.02 s physics step, a steer at fixed time 10.00 allows snaps until 10.04;
            // after that the body is left to turn by itself.
            if (Settings.BodyRotation.Value != BodyTurning.FollowCamera || Time.fixedTime - lastSteerTime > Time.fixedDeltaTime * 2f)
            {
                return false;
            }

            CharacterDirection direction = session.Body ? session.Body.characterDirection : null;

            if (!direction)
            {
                return false;
            }

            // Returning true tells AfterRigCameraState to apply weapon sway.
            direction.yaw = yaw;
            return true;
        }
    }
}
