/*
 * Checks how the plug-in treats effects near the local body in first person. Muzzle flashes at the
 * body's own muzzle are shrunk or hidden, bursts at the body are hidden, and a playing emote
 * switches to third person until it ends. Effects are reused, so the tests set new EffectData and
 * call Reset to run the plug-in's handling again. They also check that a reused effect comes back
 * at full size with its renderers on. The emote tests swap the shared localMapper and the
 * plug-in's private lookup fields by reflection, and put them back in finally blocks.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BetterFirstPerson;
using EmotesAPI;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EffectTests
    {
        /// <summary>
        /// Finds the single child particle system with that name, inactive ones included; Single
        /// throws if there are none or several.
        /// </summary>
        private static ParticleSystemScalingMode Scaling(EffectComponent effect, string name) =>
            effect.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == name).main.scalingMode;

        /// <summary>
        /// True only when every renderer, inactive ones included, is enabled.
        /// </summary>
        private static bool RenderersOn(EffectComponent effect) => effect.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);

        [Fact]
        public void OwnMuzzleFlashesShrinkInFirstPersonAndComeBackWhenReused()
        {
            GameHost host = Host.FirstPerson();
            EffectComponent flash = host.Fire();
            // The default flash size shrinks the flash to 0.35, and its Sparks system switches to
            // Hierarchy scaling so the parent's scale reaches it.
            Assert.Equal(0.35f, flash.transform.localScale.x, 3);
            Assert.Equal(ParticleSystemScalingMode.Hierarchy, Scaling(flash, "Sparks"));
            // A system under a scaled parent keeps its own scaling.
            Assert.Equal(ParticleSystemScalingMode.Local, Scaling(flash, "Smoke"));

            // A size of 0 hides the flash rather than scaling it to nothing: the scale stays 1 and
            // the renderers are off.
            Settings.MuzzleFlashSize.Value = 0f;
            host.Fire();
            Assert.Equal(1f, flash.transform.localScale.x);
            Assert.False(RenderersOn(flash));

            Settings.MuzzleFlashSize.Value = 0.35f;
            host.PressKey(KeyCode.O);
            host.Frame();
            // After leaving first person the same pooled flash comes back at full size, drawn, and
            // with Local scaling again.
            Assert.Same(flash, host.Fire());
            Assert.Equal(1f, flash.transform.localScale.x);
            Assert.True(RenderersOn(flash));
            Assert.Equal(ParticleSystemScalingMode.Local, Scaling(flash, "Sparks"));
        }

        [Fact]
        public void OnlyFlashesAtTheOwnMuzzleCount()
        {
            GameHost host = Host.FirstPerson();
            EffectComponent flash = host.Fire();
            void Reset(EffectData data)
            {
                flash.effectData = data;
                flash.Reset();
            }

            // Rooted on another object, or on a hurt box of the own body: drawn as the game draws it.
            short muzzle = (short)host.Model.GetComponent<ChildLocator>().FindChildIndex("Muzzle");
            Reset(new EffectData { rootObject = new GameObject("OtherBody"), modelChildIndex = muzzle });
            Assert.Equal(1f, flash.transform.localScale.x);
            // With the index marked as a hurt box index and an origin 5 m ahead, the flash isn't
            // treated as being at the muzzle and stays drawn.
            Reset(new EffectData { rootObject = host.Body.gameObject, modelChildIndex = muzzle, modelChildIndexIsHurtBoxIndex = true, origin = new Vector3(0f, 0f, 5f) });
            Assert.True(RenderersOn(flash));
            // HandR isn't the muzzle, so the flash keeps full size.
            Reset(new EffectData { rootObject = host.Body.gameObject, modelChildIndex = (short)host.Model.GetComponent<ChildLocator>().FindChildIndex("HandR") });
            Assert.Equal(1f, flash.transform.localScale.x);
            // A size of 1 leaves the scale untouched.
            Settings.MuzzleFlashSize.Value = 1f;
            host.Fire();
            Assert.Equal(1f, flash.transform.localScale.x);
        }

        [Fact]
        public void BurstsAtTheOwnBodyAreHiddenInFirstPerson()
        {
            GameHost host = Host.FirstPerson();
            EffectComponent burst = host.Burst();
            Assert.False(RenderersOn(burst));

            // Away from the body, or rooted on something else, a burst is drawn.
            burst.effectData = new EffectData { origin = host.Body.corePosition + Vector3.forward };
            burst.Reset();
            Assert.True(RenderersOn(burst));
            burst.effectData = new EffectData { rootObject = new GameObject("Other"), origin = host.Body.corePosition };
            burst.Reset();
            Assert.True(RenderersOn(burst));
            // A burst at the head center counts as being at the body too.
            burst.effectData = new EffectData { origin = host.HeadCenter };
            burst.Reset();
            Assert.False(RenderersOn(burst));

            // With the setting off, or out of first person, bursts at the body are drawn.
            Settings.HideOwnBursts.Value = false;
            Assert.True(RenderersOn(host.Burst()));
            Settings.HideOwnBursts.Value = true;
            host.PressKey(KeyCode.O);
            host.Frame();
            Assert.True(RenderersOn(host.Burst()));
        }

        [Fact]
        public void AnEmoteStepsOutOfFirstPersonWhileItPlays()
        {
            GameHost host = Host.FirstPerson();
            // The clip name "dance" counts as an emote and "none" counts as no emote. The session
            // comes back once the emote stops.
            CustomEmotesAPI.localMapper.currentClipName = "dance";
            host.Frames(5);
            Assert.Null(FirstPersonController.Session);
            Assert.False(host.FirstPerson);
            CustomEmotesAPI.localMapper.currentClipName = "none";
            host.Frames(5);
            Assert.NotNull(FirstPersonController.Session);

            // With ThirdPersonWhileEmoting off, an emote keeps first person.
            Settings.ThirdPersonWhileEmoting.Value = false;
            CustomEmotesAPI.localMapper.currentClipName = "dance";
            host.Frames(5);
            Assert.NotNull(FirstPersonController.Session);
        }

        [Fact]
        public void AMissingOrDestroyedMapperIsNoEmote()
        {
            GameHost host = Host.FirstPerson();
            BoneMapper mapper = CustomEmotesAPI.localMapper;
            mapper.currentClipName = "dance";
            try
            {
                CustomEmotesAPI.localMapper = null;
                host.Frames(3);
                Assert.NotNull(FirstPersonController.Session);
                // A mapper whose component has been destroyed counts as none, even though it still
                // holds a clip name.
                BoneMapper destroyed = new GameObject("OldMapper").AddComponent<BoneMapper>();
                destroyed.currentClipName = "dance";
                Object.Destroy(destroyed);
                CustomEmotesAPI.localMapper = destroyed;
                host.Frames(3);
                Assert.NotNull(FirstPersonController.Session);
            }
            finally
            {
                CustomEmotesAPI.localMapper = mapper;
            }
        }

        [Fact]
        public void WithoutTheEmotesModRegisteredAClipIsNoEmote()
        {
            GameHost host = Host.FirstPerson();
            // The plug-in looks for the emotes mod once per load: this plays a load without it.
            const string guid = "com.weliveinasociety.CustomEmotesAPI";
            // The plug-in's cached lookup flag and cached mapper are cleared, so that the next
            // frame searches again and finds the mod missing from the loaded plug-ins.
            FieldInfo looked = typeof(EmotesSupport).GetField("looked", BindingFlags.NonPublic | BindingFlags.Static);
            PluginInfo emotes = Chainloader.PluginInfos[guid];
            Chainloader.PluginInfos.Remove(guid);
            looked.SetValue(null, false);
            typeof(EmotesSupport).GetField("localMapper", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                CustomEmotesAPI.localMapper.currentClipName = "dance";
                host.Frames(5);
                Assert.NotNull(FirstPersonController.Session);
            }
            finally
            {
                // Restores the registration and clears the flag again, so the next lookup finds
                // the mod.
                Chainloader.PluginInfos[guid] = emotes;
                looked.SetValue(null, false);
            }
        }
    }
}
