/*
 * Tests how FirstPersonVisuals hides and fades a character's parts, driving a GameHost set up by
 * Host.FirstPerson through frames, rig pitch, key presses and skills. A part counts as hidden when
 * its layer equals the noDraw layer, and GameHost.Fade reports its fade from 0 to 1. Settings and
 * the private static `mode` field are changed per test to check each behaviour. The last test runs
 * the example program from a command script and checks its printed summary.
 */
using System.Linq;
using System.Reflection;
using BetterFirstPerson;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class VisualsTests
    {
        /// <summary>
        /// Renderers compared against this layer are hidden; layer 0 is the normal, drawn layer.
        /// </summary>
        private static readonly int hidden = RoR2.LayerIndex.noDraw.intVal;

        private static Renderer Renderer(GameHost host, string name) => host.Find(name).GetComponent<Renderer>();

        /// <summary>
        /// Sets the pitch, then advances 30 frames by default so the visuals have updated before
        /// the caller asserts.
        /// </summary>
        private static void Look(GameHost host, float pitch, int frames = 30)
        {
            host.Rig.pitch = pitch;
            host.Frames(frames);
        }

        [Fact]
        public void PartsFadeByTheirCoverageAndLeavingRestoresThem()
        {
            GameHost host = Host.FirstPerson();
            Renderer gun = Renderer(host, "GunMesh"), helmet = Renderer(host, "Helmet");
            // Before any look change, the helmet already sits on the hidden layer while the gun is
            // drawn.
            Assert.Equal(hidden, helmet.gameObject.layer);
            Assert.Equal(0, gun.gameObject.layer);

            // At pitch 80 the gun is fully faded (0) and hidden; back at pitch 0 it is drawn with
            // fade 1.
            Look(host, 80f);
            Assert.Equal(hidden, gun.gameObject.layer);
            Assert.Equal(0f, GameHost.Fade(gun));
            Look(host, 0f);
            Assert.Equal(0, gun.gameObject.layer);
            Assert.Equal(1f, GameHost.Fade(gun));

            Look(host, 80f);
            // After the O press and one frame, every renderer, inactive ones included because of
            // the `true` argument, must be drawn at full fade, with offscreen updating and
            // animator culling as asserted below.
            host.PressKey(KeyCode.O);
            host.Frame();
            foreach (Renderer renderer in host.Model.GetComponentsInChildren<Renderer>(true))
            {
                Assert.False(host.Hidden(renderer), renderer.name);
                Assert.Equal(1f, GameHost.Fade(renderer));
            }
            Assert.False(((SkinnedMeshRenderer)Renderer(host, "BodyMesh")).updateWhenOffscreen);
            Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, host.Model.GetComponent<Animator>().cullingMode);
        }

        [Fact]
        public void TheThresholdsSetHowFarAPartFades()
        {
            GameHost host = Host.FirstPerson();
            Renderer gun = Renderer(host, "GunMesh");
            // With thresholds 0.5 and 0.9, pitch 80 leaves the gun only partly faded and still on
            // layer 0 instead of hidden.
            Settings.FadeStart.Value = 0.5f;
            Settings.FadeFull.Value = 0.9f;
            Look(host, 80f);
            Assert.InRange(GameHost.Fade(gun), 0.05f, 0.95f);
            Assert.Equal(0, gun.gameObject.layer);

            // With weapon fading off, the same look leaves the gun at full fade.
            Settings.FadeWeapon.Value = false;
            Look(host, 80f);
            Assert.Equal(1f, GameHost.Fade(gun));
        }

        [Fact]
        public void BoundingBoxesMeasureWhenRenderingIsNotUsed()
        {
            GameHost host = Host.FirstPerson();
            // `mode` is static and shared by all tests, so its value is saved here and restored in
            // the finally block even if an assertion fails.
            FieldInfo mode = typeof(FirstPersonVisuals).GetField("mode", BindingFlags.NonPublic | BindingFlags.Static);
            object rendered = mode.GetValue(null);
            mode.SetValue(null, System.Enum.Parse(mode.FieldType, "Box"));
            try
            {
                Renderer gun = Renderer(host, "GunMesh");
                Look(host, 80f);
                Assert.Equal(hidden, gun.gameObject.layer);
                Look(host, 0f);
                Assert.Equal(0, gun.gameObject.layer);
                // The body is never faded by boxes.
                Assert.Equal(0, Renderer(host, "BodyMesh").gameObject.layer);

                // A skinned gun is measured by its own box when that lies within the renderer's looser bounds.
                host.PressKey(KeyCode.O);
                host.Frame();
                Transform gunBone = host.Find("gun");
                // Builds a skinned gun on the "gun" bone with a local box 0.3 by 0.25 by 0.7
                // centred 0.35 forward, then appends it to the model's base renderer infos so the
                // visuals pick it up.
                LooseBounds skin = gunBone.gameObject.AddComponent<LooseBounds>();
                skin.sharedMesh = new Mesh { name = "GunSkin" };
                skin.rootBone = gunBone;
                skin.localBounds = new Bounds(new Vector3(0f, 0f, 0.35f), new Vector3(0.3f, 0.25f, 0.7f));
                skin.sharedMaterials = new[] { SampleSurvivor.Dither("matGunSkin") };
                RoR2.CharacterModel model = host.Model.GetComponent<RoR2.CharacterModel>();
                model.baseRendererInfos = model.baseRendererInfos.Append(new RoR2.CharacterModel.RendererInfo { renderer = skin }).ToArray();
                host.PressKey(KeyCode.O);
                Look(host, 0f);
                Assert.Equal(1f, GameHost.Fade(skin));
            }
            finally
            {
                mode.SetValue(null, rendered);
            }
        }

        // A skinned renderer whose bounds reach 15 cm past its local box on each side
        private sealed class LooseBounds : SkinnedMeshRenderer
        {
            public override Bounds bounds
            {
                get
                {
                    // Expand(0.3f) adds 0.3 to each dimension of the bounds, so a box 0.3 wide
                    // becomes 0.6 wide.
                    Bounds loose = base.bounds;
                    loose.Expand(0.3f);
                    return loose;
                }
            }
        }

        [Fact]
        public void FullBodySkillsOtherThanThePrimaryHideTheModel()
        {
            GameHost host = Host.FirstPerson();
            Renderer body = Renderer(host, "BodyMesh");
            // The utility skill hides the body within 5 frames, and after 90 more frames it shows
            // again.
            host.Skill("utility");
            host.Frames(5);
            Assert.True(host.Hidden(body));
            host.Frames(90);
            Assert.False(host.Hidden(body));

            // The primary skill never hides the body; the 90 frames that follow match the wait
            // after the utility skill before the setting changes.
            host.Skill("primary");
            host.Frames(5);
            Assert.False(host.Hidden(body));
            host.Frames(90);

            Settings.HideBodyDuringSkills.Value = false;
            host.Skill("utility");
            host.Frames(5);
            Assert.False(host.Hidden(body));
        }

        [Fact]
        public void OwnOverlaysAreLeftOutInFirstPersonOnly()
        {
            GameHost host = Host.FirstPerson();
            // While in first person, the host's own overlay is not added; after O is pressed, the
            // flash material appears as the first overlay.
            host.Overlay();
            host.Frames(3);
            Assert.Equal(0, host.CharacterModel.activeOverlayCount);
            host.PressKey(KeyCode.O);
            host.Frames(2);
            Assert.Equal("matOverlayFlash", host.CharacterModel.currentOverlays[0].name);

            // O is pressed a second time before bursts are allowed, and then the overlay adds 2
            // active overlays.
            host.PressKey(KeyCode.O);
            Settings.HideOwnBursts.Value = false;
            host.Overlay();
            host.Frames(3);
            Assert.Equal(2, host.CharacterModel.activeOverlayCount);
        }

        [Fact]
        public void TheCoverageIsRenderedAndSummedUpOnQuitting()
        {
            // Commands run in order: press O, 10 frames, look to pitch 80, 60 frames, quit; the
            // gun's average coverage must print starting with "0.".
            string output = Host.RunExample(Host.TempFolder(), "key O\nframes 10\nlook 0 80\nframes 60\nquit\n");
            Assert.Contains("Rendered screen coverage works", output);
            Assert.Contains("Screen coverage summary for CommandoBody (rendered", output);
            Assert.Contains("part 'GunMesh': avg 0.", output);
        }
    }
}
