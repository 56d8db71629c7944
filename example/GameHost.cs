/*
 * Runs the game headlessly for the example and the tests. Load points the config folder at the
 * game folder, adds the plug-ins (the emotes mod first when asked) and registers them with
 * Chainloader. It then fills the body and survivor catalogs, fires the load event and builds the
 * user, camera rig and player master. StartRun and Respawn put a survivor's body under that master
 * and rig. Frame advances the clock and calls the game's updates in a fixed order, and input
 * queued through PressKey lasts only that one frame. State formats what the camera, body,
 * renderers, effects and overlays show.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using EmotesAPI;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Example
{
    /// <summary>
    /// The host's part: the loader's start of the plug-in, the game's setup (sample survivors, local
    /// user, camera rig, run, spawn) and the game's frame step. The example's commands and the tests
    /// both play through it.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Each Frame advances Time.time and the head's Animator by exactly this step, so 60 frames
        /// make one second of game time.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// Looked up once; Fade reads this id from each renderer's property block.
        /// </summary>
        private static readonly int fadeId = Shader.PropertyToID("_Fade");

        public BetterFirstPerson.Plugin Plugin;
        public LocalUser LocalUser;
        public EventSystem EventSystem;
        public TMP_InputField TextField;
        public CameraRigController Rig;
        public Camera Camera;
        public PlayerCharacterMasterController Player;
        public CharacterMaster Master;
        public Run Run;
        public SampleSurvivor Survivor;
        public CharacterBody Body;
        public GameObject Wall;
        public EffectComponent MuzzleFlash;
        public EffectComponent BurstFlash;
        /// <summary>
        /// The last head-bob offset, added to the head's local height in Frame.
        /// </summary>
        private float headBob;

        /// <summary>
        /// The cast throws if the current input is not a HostInput.
        /// </summary>
        public HostInput Input => (HostInput)UnityInput.Current;
        public Transform Model => Body.modelLocator.modelTransform;
        public CharacterModel CharacterModel => Model.GetComponent<CharacterModel>();
        /// <summary>
        /// Searches inactive children too and returns the first match in hierarchy order; First
        /// throws InvalidOperationException when no transform has the name.
        /// </summary>
        public Transform Find(string name) => Model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        public Vector3 HeadCenter => Find("HeadHurtbox").position;

        /// <summary>What the player sees: the camera at the head rather than behind the body.</summary>
        public bool FirstPerson => Body && (Camera.transform.position - HeadCenter).magnitude < 1f;

        /// <summary>
        /// Starts the plug-in as the loader does (config in &lt;game folder&gt;/BepInEx/config), with the
        /// emotes mod before it when asked, then finishes the game's load. Once per process.
        /// </summary>
        public static GameHost Load(string gameFolder, bool emotes)
        {
            // Made absolute and set before any plug-in component is added, so anything that reads
            // Paths.ConfigPath while the plug-ins start sees this folder.
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx", "config");
            GameObject manager = new GameObject("BepInEx_Manager");
            if (emotes)
            {
                // The emotes mod is added ahead of the plug-in and entered in
                // Chainloader.PluginInfos under its GUID, so a lookup there finds it loaded. Its
                // local bone mapper is what the emote command later drives.
                CustomEmotesAPI api = manager.AddComponent<CustomEmotesAPI>();
                Chainloader.PluginInfos[api.Info.Metadata.GUID] = api.Info;
                CustomEmotesAPI.localMapper = new GameObject("LocalMapper").AddComponent<BoneMapper>();
            }
            // Added after the emotes mod, so that mod is already registered when this component is
            // created.
            GameHost host = new GameHost { Plugin = manager.AddComponent<BetterFirstPerson.Plugin>() };
            Chainloader.PluginInfos[BetterFirstPerson.Plugin.Guid] = host.Plugin.Info;

            // The game's load: catalogs and language, then the load event.
            BodyCatalog.SetBodyPrefabs(SampleSurvivor.All.Select(s => new GameObject(s.BodyName)));
            // Each survivor's bodyPrefab is found through BodyCatalog by name, so the body prefabs
            // above must be set first; "CommandoBody" resolves to the GameObject of that name made
            // just before.
            SurvivorCatalog.SetSurvivorDefs(SampleSurvivor.All.Select(s => new SurvivorDef { name = s.BodyName, bodyPrefab = BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex(s.BodyName)), displayNameToken = s.Token }));
            foreach (SampleSurvivor survivor in SampleSurvivor.All) Language.SetStringByToken("en", survivor.Token, survivor.EnglishName);
            // loadFinished is true before the event fires, so handlers that check it see the game
            // loaded; ?. skips the call when nothing subscribed.
            RoR2Application.loadFinished = true;
            RoR2Application.onLoad?.Invoke();

            host.SetUp();
            return host;
        }

        /// <summary>
        /// The master has no body yet; Respawn sets Master.body and Rig.target. The camera is a
        /// child of the rig at its origin. The NetworkUser links the local user to the rig, and the
        /// player controller reaches both through it.
        /// </summary>
        private void SetUp()
        {
            EventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            TextField = new GameObject("ChatBox").AddComponent<TMP_InputField>();
            LocalUser = new LocalUser { eventSystem = EventSystem };
            LocalUserManager.localUsers.Add(LocalUser);

            Rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            Camera = SampleSurvivor.Node("Scene Camera", Rig.transform, 0f, 0f, 0f).gameObject.AddComponent<Camera>();
            Rig.sceneCam = Camera;
            NetworkUser networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            networkUser.localUser = LocalUser;
            networkUser.cameraRigController = Rig;

            GameObject master = new GameObject("PlayerMaster");
            Master = master.AddComponent<CharacterMaster>();
            Player = master.AddComponent<PlayerCharacterMasterController>();
            Player.networkUser = networkUser;
        }

        /// <summary>
        /// Any earlier run and body are torn down first. An unknown body name throws
        /// ArgumentException, which Program reports as a "?" line.
        /// </summary>
        public void StartRun(string bodyName)
        {
            EndRun();
            Survivor = SampleSurvivor.All.FirstOrDefault(s => s.BodyName == bodyName) ?? throw new ArgumentException("No survivor " + bodyName);
            Run = new GameObject("Run").AddComponent<Run>();
            Respawn();
        }

        /// <summary>The run ends: its bodies go with it.</summary>
        public void EndRun()
        {
            // Only the master's and rig's links are cleared here; the Body field still refers to
            // the destroyed body.
            if (Run) UnityEngine.Object.Destroy(Run.gameObject);
            if (Body) UnityEngine.Object.Destroy(Body.gameObject);
            Master.body = null;
            Rig.target = null;
        }

        /// <summary>A new body of the same survivor where the old one stood.</summary>
        public CharacterBody Respawn()
        {
            // The position is read before the old body is destroyed, so the new one stands where
            // it stood, or at the origin when there was none.
            Vector3 at = Body ? Body.transform.position : Vector3.zero;
            if (Body) UnityEngine.Object.Destroy(Body.gameObject);
            Body = Survivor.Spawn(at);
            // Both links must point at the new body: the master for the player controller, and the
            // rig for the camera to follow.
            Master.body = Body;
            Rig.target = Body.gameObject;
            return Body;
        }

        /// <summary>Key goes down on the next frame, with the modifiers held.</summary>
        public void PressKey(KeyCode key, params KeyCode[] held)
        {
            // Frame clears both sets at its end, so the key and its modifiers count for exactly
            // one frame.
            Input.Down.Add(key);
            Input.Held.UnionWith(held);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>One frame of the game, in its order: fixed steps, master update, head animation, rig, model, pre-cull.</summary>
        public void Frame()
        {
            // Render time advances first; fixed steps then catch up to it.
            Time.frameCount++;
            Time.deltaTime = FrameTime;
            Time.time += FrameTime;
            // Fixed steps run until one more would pass Time.time, with 1e-5 s of slack for float
            // rounding. With a 0.02 s fixed step, the frame at 0.0167 s runs none (0.02 > 0.0167)
            // and the frame at 0.0333 s runs one (to 0.02). When the steps match the frame time,
            // one step runs each frame.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                if (Body) Body.FixedStep(Time.fixedDeltaTime);
            }

            // The player controller reads this frame's input before the body animates or the
            // camera moves.
            Player.Update();

            // Checks both the body and its model, since the model steps below need both.
            bool modelled = Body && Model;
            if (modelled)
            {
                Model.GetComponent<Animator>().Update(FrameTime);
                // Running bobs the head up and down.
                headBob = Player.moveHeld ? 0.03f * Mathf.Sin(Time.time * 12f) : 0f;
                // Set before AimAnimator and the rig run, so the camera follows this frame's
                // bobbed head.
                Model.GetComponent<ChildLocator>().FindChild("Head").localPosition = new Vector3(0f, 0.1f + headBob, 0f);
                Model.GetComponent<AimAnimator>().Update();
            }

            // The rig moves after the animation, and the model's LateUpdate and the pre-cull
            // callback come after the camera is placed, as they would in the game.
            Rig.UpdateCamera();
            if (modelled) CharacterModel.LateUpdate();
            Camera.onPreCull?.Invoke(Camera);

            // Cleared after everything else, so input queued before this frame was visible to all
            // of its steps.
            Input.Down.Clear();
            Input.Held.Clear();
        }

        /// <summary>A world wall D m in front of the head, across the view.</summary>
        public void PlaceWall(float distance)
        {
            RemoveWall();
            // Only the rig's yaw counts; the wall faces along whichever horizontal axis dominates
            // the view. At yaw 30, forward is (0.5, 0, 0.866), z wins, and the normal is (0, 0,
            // 1). The wall is 4 × 4 m and 0.1 m thick, centred distance + 0.05 from the head, so
            // its near face is distance metres away.
            Vector3 forward = Quaternion.Euler(0f, Rig.yaw, 0f) * Vector3.forward;
            bool alongX = Mathf.Abs(forward.x) > Mathf.Abs(forward.z);
            Vector3 normal = alongX ? new Vector3(Math.Sign(forward.x), 0f, 0f) : new Vector3(0f, 0f, Math.Sign(forward.z));
            // On the world layer, so queries masked to world geometry hit it.
            Wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            Wall.transform.position = HeadCenter + normal * (distance + 0.05f);
            Wall.AddComponent<BoxCollider>().size = alongX ? new Vector3(0.1f, 4f, 4f) : new Vector3(4f, 4f, 0.1f);
        }

        public void RemoveWall()
        {
            // The field is cleared even when the wall was already destroyed.
            if (Wall) UnityEngine.Object.Destroy(Wall);
            Wall = null;
        }

        /// <summary>A muzzle flash at the gun's muzzle, taken from its pool when it was spawned before.</summary>
        public EffectComponent Fire()
        {
            // An existing flash is reused; a new one is made only when none exists or it was
            // destroyed. The effect data is set before Reset, so the restart uses this shot's
            // muzzle index.
            MuzzleFlash = MuzzleFlash ? MuzzleFlash : MakeEffect("MuzzleflashSample");
            ChildLocator locator = Model.GetComponent<ChildLocator>();
            MuzzleFlash.effectData = new EffectData { rootObject = Body.gameObject, modelChildIndex = (short)locator.FindChildIndex("Muzzle") };
            MuzzleFlash.Reset();
            return MuzzleFlash;
        }

        /// <summary>A flash at the body's core.</summary>
        public EffectComponent Burst()
        {
            BurstFlash = BurstFlash ? BurstFlash : MakeEffect("BurstSample");
            // Placed at the body's core position rather than at a child of the model.
            BurstFlash.effectData = new EffectData { rootObject = Body.gameObject, origin = Body.corePosition };
            BurstFlash.Reset();
            return BurstFlash;
        }

        /// <summary>An effect with a flash mesh and particles, one system of them under a scaled holder.</summary>
        private static EffectComponent MakeEffect(string name)
        {
            // Named like a spawned prefab instance. The Smoke system sits under a holder scaled by
            // 2, so its world scale differs from its local one. The EffectComponent is added last,
            // after all children exist.
            GameObject effect = new GameObject(name + "(Clone)");
            SampleSurvivor.Mesh("Flash", effect.transform, Vector3.zero, new Vector3(0.2f, 0.2f, 0.2f), SampleSurvivor.Glow("matFlash"));
            Transform sparks = SampleSurvivor.Node("Sparks", effect.transform, 0f, 0f, 0f);
            sparks.gameObject.AddComponent<ParticleSystem>();
            sparks.gameObject.AddComponent<ParticleSystemRenderer>();
            Transform holder = SampleSurvivor.Node("ScaledHolder", effect.transform, 0f, 0f, 0f);
            holder.localScale = Vector3.one * 2f;
            SampleSurvivor.Node("Smoke", holder, 0f, 0f, 0f).gameObject.AddComponent<ParticleSystem>();
            return effect.AddComponent<EffectComponent>();
        }

        public void Skill(string which)
        {
            // Any name but "primary" or "utility" throws ArgumentException, which Program reports
            // as a "?" line.
            SkillLocator skills = Body.skillLocator;
            (which == "primary" ? skills.primary : which == "utility" ? skills.utility : throw new ArgumentException("primary or utility"))
                .ExecuteIfReady();
        }

        /// <summary>
        /// Each call adds a new one-second overlay with its own material instance named
        /// matOverlayFlash.
        /// </summary>
        public void Overlay() => CharacterModel.temporaryOverlays.Add(new TemporaryOverlayInstance
        {
            materialInstance = new Material(SampleSurvivor.Additive) { name = "matOverlayFlash" },
            duration = 1f,
        });

        /// <summary>
        /// Null or destroyed effects print "none". The scale shown is the x axis only. Renderers
        /// read "on" only when every renderer, inactive ones included, is enabled, and an effect
        /// with no renderers also reads "on".
        /// </summary>
        public static string Effect(EffectComponent effect) => effect
            ? string.Format(CultureInfo.InvariantCulture, "{0}: scale {1:0.00}, renderers {2}", effect.name, effect.transform.localScale.x,
                effect.GetComponentsInChildren<Renderer>(true).All(r => r.enabled) ? "on" : "off")
            : "none";

        /// <summary>The arm roots' angle below the chest, and their turn to the side (the sway).</summary>
        public Vector2 ArmAngles()
        {
            // The right upper arm's rotation relative to the chest. DeltaAngle turns Euler angles
            // in 0–360 into −180–180, so 350 reads as −10: x is the angle below the chest and y
            // the sideways sway.
            Quaternion local = Quaternion.Inverse(Find("chest").rotation) * Find("upper_arm.r").rotation;
            Vector3 euler = local.eulerAngles;
            return new Vector2(Mathf.DeltaAngle(0f, euler.x), Mathf.DeltaAngle(0f, euler.y));
        }

        public static float Fade(Renderer renderer)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            // 1 when the renderer's property block has no _Fade value, i.e. fully shown.
            return block.HasFloat(fadeId) ? block.GetFloat(fadeId) : 1f;
        }

        public bool Hidden(Renderer renderer) =>
            !renderer.enabled || renderer.forceRenderingOff || (Camera.cullingMask & (1 << renderer.gameObject.layer)) == 0;

        /// <summary>What a player would see.</summary>
        public string State()
        {
            // Without a body the text stops after the camera line with "no body". Numbers use the
            // invariant culture, so the output does not depend on the machine's locale.
            StringBuilder text = new StringBuilder();
            IFormatProvider f = CultureInfo.InvariantCulture;
            text.AppendLine("first person: " + (FirstPerson ? "on" : "off"));
            text.AppendLine(string.Format(f, "camera: position {0} forward {1} fov {2:0.0} near clip {3:0.000}", Camera.transform.position, Camera.transform.forward, Camera.fieldOfView, Camera.nearClipPlane));
            if (!Body) return text.Append("no body").ToString();
            Vector2 arms = ArmAngles();
            text.AppendLine(string.Format(f, "head centre {0}, body yaw {1:0.0}, aim {2}", HeadCenter, Body.characterDirection.yaw, Body.inputBank.aimDirection));
            text.AppendLine(string.Format(f, "arms: {0:0.0} deg down, sway {1:0.0} deg", arms.x, arms.y));
            foreach (Renderer renderer in Model.GetComponentsInChildren<Renderer>(true))
            {
                text.AppendLine(string.Format(f, "renderer {0}: fade {1:0.00}, layer {2}{3}", renderer.name, Fade(renderer), renderer.gameObject.layer, Hidden(renderer) ? ", hidden" : ""));
            }
            text.AppendLine("muzzle flash " + Effect(MuzzleFlash) + "; burst " + Effect(BurstFlash));
            CharacterModel model = CharacterModel;
            text.Append("overlays: " + model.activeOverlayCount);
            // Only the first activeOverlayCount slots are listed; an empty slot prints just a
            // space.
            for (int i = 0; i < model.activeOverlayCount; i++) text.Append(' ').Append(model.currentOverlays[i]?.name);
            return text.ToString();
        }
    }
}
