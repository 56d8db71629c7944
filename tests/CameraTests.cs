/*
 * Drives the first-person plug-in through a test host and checks the camera, body and session it
 * leaves behind. Each test starts from Host.Fresh, which is in third person, or from
 * Host.FirstPerson, which has already switched. It then presses keys or changes settings and rig
 * fields, and only asserts after Frame or Frames, because the plug-in acts during a frame and not
 * at the moment of the change. FirstPersonController.Session is the state every test reads: a
 * session object means first person is on, and null means third person. Settings are static values
 * that the plug-in reads again on later frames.
 */
using System;
using System.Linq;
using BetterFirstPerson;
using Example;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Compares the distance between the two points, not each component, so the default 2 mm
        /// tolerance absorbs float error from the camera's transform math in any direction.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.002f) =>
            Assert.True((expected - actual).magnitude < tolerance, "expected " + expected + ", was " + actual);

        [Fact]
        public void TheKeyTogglesFirstPersonAndLeavingRestoresTheCamera()
        {
            // The third-person position is recorded before the toggle so that leaving first person
            // can be checked against it.
            GameHost host = Host.Fresh();
            Vector3 thirdPerson = host.Camera.transform.position;
            host.PressKey(KeyCode.O);
            host.Frame();
            Assert.NotNull(FirstPersonController.Session);
            // Entering first person turns off the rig's fading and clears the noDraw layer bit
            // from the culling mask.
            Assert.False(host.Rig.enableFading);
            Assert.Equal(0, host.Camera.cullingMask & (1 << LayerIndex.noDraw.intVal));

            // The second press leaves first person. Every value below must then be back: a 0.3
            // near clip, 60 degrees, all layers (-1), fading on, and the aim origin at 1.6 m.
            host.PressKey(KeyCode.O);
            host.Frame();
            Assert.Null(FirstPersonController.Session);
            AssertNear(thirdPerson, host.Camera.transform.position);
            Assert.Equal(0.3f, host.Camera.nearClipPlane);
            Assert.Equal(60f, host.Camera.fieldOfView);
            Assert.Equal(-1, host.Camera.cullingMask);
            Assert.True(host.Rig.enableFading);
            AssertNear(new Vector3(0f, 1.6f, 0f), host.Body.aimOriginTransform.localPosition);
        }

        [Fact]
        public void TheKeyIsIgnoredWhilePausedOrTypingAndNeedsItsModifiers()
        {
            GameHost host = Host.Fresh();
            // Each press is followed by a frame because the key is only read inside one.
            void Press(KeyCode key, params KeyCode[] held)
            {
                host.PressKey(key, held);
                host.Frame();
            }

            // While the game is paused the press is ignored. The flag is cleared straight after so
            // that later presses count.
            PauseManager.isPaused = true;
            Press(KeyCode.O);
            PauseManager.isPaused = false;
            Assert.Null(FirstPersonController.Session);

            // A focused text field, and then a legacy UI InputField, both count as typing and
            // swallow the key.
            host.EventSystem.SetSelectedGameObject(host.TextField.gameObject);
            host.TextField.ActivateInputField();
            Press(KeyCode.O);
            host.TextField.DeactivateInputField();
            InputField uiField = host.TextField.gameObject.AddComponent<InputField>();
            uiField.ActivateInputField();
            Press(KeyCode.O);
            // The added InputField is destroyed and the selection cleared, so the modifier checks
            // below see no typing.
            UnityEngine.Object.Destroy(uiField);
            Assert.Null(FirstPersonController.Session);
            host.EventSystem.SetSelectedGameObject(null);

            // With the shortcut P + LeftShift, P alone does nothing. P with LeftShift and an extra
            // LeftControl held does start first person, so an extra held modifier does not block
            // the shortcut.
            Settings.ToggleKey.Value = BepInEx.Configuration.KeyboardShortcut.Deserialize("P + LeftShift");
            Press(KeyCode.P);
            Assert.Null(FirstPersonController.Session);
            Press(KeyCode.P, KeyCode.LeftShift, KeyCode.LeftControl);
            Assert.NotNull(FirstPersonController.Session);
        }

        [Fact]
        public void TheCameraSitsAtTheEyesPushedDownwardAndHeldOffWalls()
        {
            GameHost host = Host.FirstPerson();
            // The head's centre plus the eyes' distance ahead and their clearance: 0.1 + 0.03 m.
            AssertNear(new Vector3(0f, 1.75f, 0.13f), host.Camera.transform.position);
            // The near clip is 0.05 m, the default of the Near Clip setting.
            Assert.Equal(0.05f, host.Camera.nearClipPlane);
            AssertNear(host.Camera.transform.forward, host.Body.inputBank.aimDirection);

            // Looking down 70 degrees or more adds the whole push: 1.5 head sizes.
            host.Rig.pitch = 80f;
            host.Frames(2);
            // The head size is 0.12, so the push adds 0.18 m forward: z = 0.13 + 0.18 = 0.31.
            AssertNear(new Vector3(0f, 1.75f, 0.13f + 1.5f * 0.12f), host.Camera.transform.position);

            // A wall 0.1 m ahead: the camera stays the near clip and a margin in front of it.
            host.Rig.pitch = 0f;
            host.PlaceWall(0.1f);
            host.Frames(2);
            // 0.1 - 0.07 = 0.03, where 0.07 is the 0.05 near clip plus a 0.02 margin.
            AssertNear(new Vector3(0f, 1.75f, 0.1f - 0.07f), host.Camera.transform.position);
            // The wall is removed so that the next position isn't clamped by it.
            host.RemoveWall();

            // A camera height of 10 lifts the camera 0.1 m, from 1.75 to 1.85. A forward offset of
            // 3 instead of the default 1 moves it from 0.13 to 0.36 ahead.
            Host.Survivor(host).CameraHeight.Value = 10f;
            Settings.ForwardOffset.Value = 3f;
            host.Frames(2);
            AssertNear(new Vector3(0f, 1.85f, 0.36f), host.Camera.transform.position);
        }

        [Fact]
        public void TheHeadIsSearchedInItsOrder()
        {
            Host.Fresh();
            // Builds a model that has every kind of head candidate, then takes them away one by
            // one. Each Source call shows which rule wins next: the configured path, the sniper
            // weak point, HeadCenter, the Head bone, the locator's Head, the Neck bone, the
            // locator's Chest, and otherwise null.
            GameObject bodyObject = new GameObject("TestBody");
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            Transform model = SampleSurvivor.Node("mdlTest", bodyObject.transform, 0f, 0f, 0f);
            Transform chest = SampleSurvivor.Node("chest", model, 0f, 1.4f, 0f);
            Transform neck = SampleSurvivor.Node("Neck", chest, 0f, 0.15f, 0f);
            Transform head = SampleSurvivor.Node("Head", neck, 0f, 0.1f, 0f);
            Transform center = SampleSurvivor.Node("HeadCenter", head, 0f, 0.1f, 0f);
            HurtBox weakPoint = SampleSurvivor.Node("WeakPoint", head, 0f, 0.1f, 0f).gameObject.AddComponent<HurtBox>();
            weakPoint.isSniperTarget = true;
            Transform custom = SampleSurvivor.Node("Custom", model, 0f, 2f, 0f);
            SampleSurvivor.Node("Visor", custom, 0f, 0f, 0f);
            HurtBoxGroup group = model.gameObject.AddComponent<HurtBoxGroup>();
            group.hurtBoxes = new[] { weakPoint };
            ChildLocator locator = model.gameObject.AddComponent<ChildLocator>();
            Transform locatorHead = SampleSurvivor.Node("Skull", neck, 0f, 0.1f, 0f);
            locator.transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = locatorHead },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
            };
            string Source(string path = null) => HeadFinder.Find(body, model, path)?.Source;

            Assert.Equal("head path 'Custom/Visor'", Source("Custom/Visor"));
            // A path that doesn't resolve falls through to the next rule. The weak point wins here
            // while mainHurtBox is still unset.
            Assert.Equal("head weak point 'WeakPoint'", Source("Missing"));
            // Once the sniper weak point is also the main hurt box it no longer counts, so
            // HeadCenter wins. The blank path "  " is treated as no path.
            group.mainHurtBox = weakPoint;
            Assert.Equal("head center 'HeadCenter'", Source("  "));
            UnityEngine.Object.Destroy(center.gameObject);
            Assert.Equal("head bone 'Head'", Source());
            // Renaming the bone stops it being found as Head, so the locator's "Head" entry,
            // Skull, wins.
            head.name = "Jaw";
            Assert.Equal("model's head 'Skull'", Source());
            // Dropping the locator's Head pair leaves the Neck bone as the best candidate.
            locator.transformPairs = locator.transformPairs.Skip(1).ToArray();
            Assert.Equal("neck bone 'Neck'", Source());
            neck.name = "Collar";
            Assert.Equal("chest 'chest'", Source());
            // The chest is only reached through the locator's Chest entry, not through the node
            // named "chest", so an empty locator leaves no head at all.
            locator.transformPairs = new ChildLocator.NameTransformPair[0];
            Assert.Null(Source());
        }

        [Fact]
        public void TheFieldOfViewIsHorizontalAndTakesPartOfTheSprintWidening()
        {
            GameHost host = Host.FirstPerson();
            // The stored vertical field of view is derived from a 100-degree horizontal one and
            // the camera's aspect.
            Assert.Equal(100f, FieldOfView.VerticalToHorizontal(host.Camera.fieldOfView, host.Camera.aspect), 2);
            float tanHalf = Mathf.Tan(host.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad);

            host.Player.sprintHeld = true;
            host.Frame();
            // Widening is measured as a ratio of half-angle tangents, which scale with the visible
            // width.
            float widened = Mathf.Tan(host.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / tanHalf;
            // By default the camera takes half of the game's sprint widening: ratio = 1 +
            // (SprintWidening - 1) * 0.5.
            Assert.Equal(1f + (CameraRigController.SprintWidening - 1f) * 0.5f, widened, 3);

            // The game's widening counts up to a ratio of 1.41; narrowing passes through whole.
            Settings.SprintFovEffect.Value = 1f;
            // Passes a game FOV straight to Compute and returns its tangent ratio against the
            // unsprinting view.
            float Ratio(float gameFov) => Mathf.Tan(FieldOfView.Compute(host.Rig, gameFov, host.Camera.aspect, out _) * 0.5f * Mathf.Deg2Rad) / tanHalf;
            // tan(30°) is the half-angle tangent of a 60-degree game view at rest.
            float tanBase = Mathf.Tan(30f * Mathf.Deg2Rad);
            // A game view that is 1.6 times wider in tangent is capped at 1.41.
            Assert.Equal(1.41f, Ratio(2f * Mathf.Atan(tanBase * 1.6f) * Mathf.Rad2Deg), 3);
            Assert.Equal(0.8f, Ratio(2f * Mathf.Atan(tanBase * 0.8f) * Mathf.Rad2Deg), 3);
            // A game FOV of 0 gives a ratio of 1, so it counts as no change.
            Assert.Equal(1f, Ratio(0f), 3);
        }

        [Fact]
        public void TheBodyTurnsAsTheSettingSays()
        {
            GameHost host = Host.FirstPerson();
            host.Rig.yaw = 90f;
            host.Frames(2);
            // With the default rotation mode the body turns to the camera's yaw of 90 degrees.
            Assert.Equal(90f, host.Body.characterDirection.yaw, 1);

            // In Smart mode the body is set to aiming and follows the camera back to yaw 0 within
            // 30 frames.
            Settings.BodyRotation.Value = BodyTurning.Smart;
            host.Rig.yaw = 0f;
            host.Frames(30);
            Assert.True(host.Body.isAiming);
            Assert.Equal(0f, host.Body.characterDirection.yaw, 1);

            // In Vanilla mode the body stops aiming and keeps yaw 0 while the camera turns to -90.
            // The aim direction still follows the camera, along -x.
            Settings.BodyRotation.Value = BodyTurning.Vanilla;
            host.Frames(30);
            host.Rig.yaw = -90f;
            host.Frames(30);
            Assert.False(host.Body.isAiming);
            Assert.Equal(0f, host.Body.characterDirection.yaw, 1);
            AssertNear(new Vector3(-1f, 0f, 0f), host.Body.inputBank.aimDirection);
        }

        [Fact]
        public void ASessionEndsWithItsRunBodyOrRigAndABodyIsRememberedAsSet()
        {
            GameHost host = Host.FirstPerson();
            // After a respawn the session carries on with the new body while RememberFirstPerson
            // is on.
            host.Respawn();
            host.Frame();
            Assert.Same(host.Body, FirstPersonController.Session.Body);
            Settings.RememberFirstPerson.Value = false;
            host.Respawn();
            host.Frame();
            Assert.Null(FirstPersonController.Session);

            // Adds a VehicleSeat to the body, with the given hidePassenger and isSurvivorPod
            // flags.
            VehicleSeat Seat(bool hides, bool pod)
            {
                VehicleSeat seat = host.Body.gameObject.AddComponent<VehicleSeat>();
                seat.hidePassenger = hides;
                seat.isSurvivorPod = pod;
                return seat;
            }

            // A seat that shows its passenger keeps first person.
            host = Host.FirstPerson();
            host.Body.currentVehicle = Seat(false, false);
            host.Frame();
            Assert.NotNull(FirstPersonController.Session);

            // Each of these must end the session on the next frame: the run ending, death, the rig
            // losing its target, a rig override, a seat that hides its passenger, or a survivor
            // pod.
            Action[] enders =
            {
                () => host.EndRun(),
                () => host.Body.healthComponent.health = 0f,
                () => host.Rig.target = null,
                () => host.Rig.hasOverride = true,
                () => host.Body.currentVehicle = Seat(true, false),
                () => host.Body.currentVehicle = Seat(false, true),
            };
            foreach (Action end in enders)
            {
                // Each ender gets a new first-person host, so that one ender's effect doesn't
                // carry into the next.
                host = Host.FirstPerson();
                end();
                host.Frame();
                Assert.Null(FirstPersonController.Session);
                host.Rig.hasOverride = false;
            }
        }

        [Fact]
        public void AFailedStartWaitsForTheKey()
        {
            GameHost host = Host.Fresh();
            ModelLocator locator = host.Body.modelLocator;
            Transform model = locator.modelTransform;
            // Without a model transform, starting first person fails.
            locator.modelTransform = null;
            host.PressKey(KeyCode.O);
            host.Frame();
            locator.modelTransform = model;
            // Three frames with the model back still start nothing, so a failed start isn't
            // retried each frame.
            host.Frames(3);
            Assert.Null(FirstPersonController.Session);

            // The wish stays: the next press with a working body starts right away.
            host.PressKey(KeyCode.O);
            host.Frame();
            Assert.NotNull(FirstPersonController.Session);
        }
    }
}
