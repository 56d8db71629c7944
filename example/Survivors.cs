/*
 * Builds the sample survivors in code. The static table lists each body name, name token, display
 * name and gun size. GameHost.Load fills the catalogs from this table, and Spawn builds one body
 * on demand: components, skeleton, hurt boxes, renderers, an item display, animator layers, model
 * and child locator. GameHost and the plug-in then find parts by name ("HeadHurtbox", "chest",
 * "upper_arm.r", the child-locator names "Head" and "Muzzle"), so renaming a node here changes
 * what they find.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace Example
{
    /// <summary>The sample survivors, built in code as the game's prefabs would be.</summary>
    public sealed class SampleSurvivor
    {
        /// <summary>
        /// Used as the catalog key and as the spawned object's name before "(Clone)".
        /// </summary>
        public string BodyName;
        public string Token;
        public string EnglishName;
        /// <summary>
        /// The gun mesh's bounds size; its z also places the muzzle at the gun's far end.
        /// </summary>
        public Vector3 GunSize;

        /// <summary>
        /// Program starts its run with the first entry, CommandoBody.
        /// </summary>
        public static readonly SampleSurvivor[] All =
        {
            new SampleSurvivor { BodyName = "CommandoBody", Token = "COMMANDO_BODY_NAME", EnglishName = "Commando", GunSize = new Vector3(0.3f, 0.25f, 0.7f) },
            new SampleSurvivor { BodyName = "RailgunnerBody", Token = "RAILGUNNER_BODY_NAME", EnglishName = "<color=#E5C962>Railgunner</color>", GunSize = new Vector3(0.35f, 0.3f, 0.9f) },
        };

        public static readonly Shader Standard = new Shader("Standard", true, "_Color", "_Fade", "_FadeOn");
        public static readonly Shader Additive = new Shader("Particles/Additive", true, "_TintColor");
        public static readonly Shader Colored = new Shader("Hidden/Internal-Colored", true, "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull");

        /// <summary>
        /// A new Standard material per call, with the DITHER keyword and _FadeOn set; every solid
        /// part of the body uses one.
        /// </summary>
        public static Material Dither(string name)
        {
            Material material = new Material(Standard) { name = name };
            material.EnableKeyword("DITHER");
            material.SetInt("_FadeOn", 1);
            return material;
        }

        /// <summary>
        /// A new additive material per call, in render queue 3000, Unity's transparent queue.
        /// </summary>
        public static Material Glow(string name) => new Material(Additive) { name = name, renderQueue = 3000 };

        /// <summary>
        /// Parented first, then placed, so the given position is relative to the parent.
        /// </summary>
        public static Transform Node(string name, Transform parent, float x, float y, float z)
        {
            Transform node = new GameObject(name).transform;
            node.SetParent(parent);
            node.localPosition = new Vector3(x, y, z);
            return node;
        }

        /// <summary>
        /// The mesh has bounds but no vertices; size is the full box, centred on the node.
        /// </summary>
        public static MeshRenderer Mesh(string name, Transform parent, Vector3 position, Vector3 size, Material material)
        {
            Transform node = Node(name, parent, position.x, position.y, position.z);
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = new UnityEngine.Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
            MeshRenderer renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { material };
            return renderer;
        }

        /// <summary>A fresh body named "&lt;Body&gt;(Clone)", standing at the position, facing +z.</summary>
        public CharacterBody Spawn(Vector3 position)
        {
            // Every call builds a new hierarchy; nothing is shared between spawned bodies except
            // the static shaders.
            GameObject bodyObject = new GameObject(BodyName + "(Clone)");
            bodyObject.transform.position = position;
            CharacterBody body = bodyObject.AddComponent<CharacterBody>();
            body.bodyIndex = BodyCatalog.FindBodyIndex(BodyName);
            // Aim origin 1.6 m up and core 0.9 m up, relative to the body's position.
            body.aimOriginTransform = Node("AimOrigin", bodyObject.transform, 0f, 1.6f, 0f);
            body.coreTransform = Node("CorePosition", bodyObject.transform, 0f, 0.9f, 0f);
            InputBankTest inputBank = bodyObject.AddComponent<InputBankTest>();
            bodyObject.AddComponent<HealthComponent>();
            CharacterDirection direction = bodyObject.AddComponent<CharacterDirection>();
            bodyObject.AddComponent<CameraTargetParams>().cameraParams = new CharacterCameraParams();
            // The state machine starts in GenericCharacterMain.
            bodyObject.AddComponent<EntityStateMachine>().SetState(new EntityStates.GenericCharacterMain());

            SkillLocator skills = bodyObject.AddComponent<SkillLocator>();
            // Both skills are components on the body object; GameHost.Skill picks them through the
            // locator.
            skills.primary = bodyObject.AddComponent<GenericSkill>();
            skills.primary.skillName = "FirePrimary";
            skills.utility = bodyObject.AddComponent<GenericSkill>();
            skills.utility.skillName = "Dash";

            Transform modelBase = Node("ModelBase", bodyObject.transform, 0f, 0f, 0f);
            // CharacterDirection turns ModelBase, and the model under it turns with it. The model
            // is named "mdl" plus the body name without "Body", e.g. "mdlCommando".
            direction.targetTransform = modelBase;
            Transform model = Node("mdl" + BodyName.Replace("Body", ""), modelBase, 0f, 0f, 0f);
            bodyObject.AddComponent<ModelLocator>().modelTransform = model;

            // The skeleton: spine up to the head, arms from the chest to the hands holding the gun.
            Transform root = Node("ROOT", model, 0f, 0f, 0f);
            // Heights within the model: pelvis 0.9, stomach 1.1, chest 1.4, neck 1.55, head 1.65,
            // HeadHurtbox 1.75. A body spawned at y = 0 has its head centre 0.15 m above the aim
            // origin. Frame later rewrites the head's local position to (0, 0.1 + bob, 0), which
            // is this same 0.1 when standing still.
            Transform pelvis = Node("pelvis", root, 0f, 0.9f, 0f);
            Transform chest = Node("chest", Node("stomach", pelvis, 0f, 0.2f, 0f), 0f, 0.3f, 0f);
            Transform neck = Node("neck", chest, 0f, 0.15f, 0f);
            Transform head = Node("head", neck, 0f, 0.1f, 0f);
            Transform weakPoint = Node("HeadHurtbox", head, 0f, 0.1f, 0f);
            weakPoint.gameObject.AddComponent<SphereCollider>().radius = 0.12f;
            HurtBox headBox = weakPoint.gameObject.AddComponent<HurtBox>();
            headBox.isSniperTarget = true;
            // Only the left eye has an "_end" node.
            Node("eye.l", head, -0.04f, 0.1f, 0.1f);
            Node("eye.r", head, 0.04f, 0.1f, 0.1f);
            Node("eye.l_end", head, -0.04f, 0.1f, 0.11f);

            // The right arm mirrors the left in x. For the right hand: chest (0, 1.4, 0) + (0.2,
            // 0.05, 0) + (−0.05, 0, 0.2) + (−0.05, −0.05, 0.15) = (0.1, 1.4, 0.35) in the model.
            Transform handL = Node("hand.l", Node("lower_arm.l", Node("upper_arm.l", chest, -0.2f, 0.05f, 0f), 0.05f, 0f, 0.2f), 0.05f, -0.05f, 0.15f);
            Transform handR = Node("hand.r", Node("lower_arm.r", Node("upper_arm.r", chest, 0.2f, 0.05f, 0f), -0.05f, 0f, 0.2f), -0.05f, -0.05f, 0.15f);
            Transform gun = Node("gun", chest, 0f, 0f, 0.1f);
            // The gun mesh is centred at half its length, so it spans from the gun node to the
            // muzzle. For Commando the muzzle is 0.1 + 0.7 = 0.8 m ahead of the chest.
            Transform muzzle = Node("Muzzle", gun, 0f, 0.05f, GunSize.z);

            Transform mainBox = Node("MainHurtbox", model, 0f, 0.9f, 0f);
            mainBox.gameObject.AddComponent<CapsuleCollider>().radius = 0.4f;

            // Renderers: the skinned body, headgear under the head, the gun, a glow on the hand and an item.
            SkinnedMeshRenderer bodyMesh = Node("BodyMesh", model, 0f, 0f, 0f).gameObject.AddComponent<SkinnedMeshRenderer>();
            // Two submeshes, one for each of the two materials set below.
            bodyMesh.sharedMesh = new UnityEngine.Mesh { name = "BodyMesh", subMeshCount = 2 };
            bodyMesh.rootBone = root;
            bodyMesh.bones = new[] { pelvis, chest, neck, head, handL, handR };
            bodyMesh.localBounds = new Bounds(new Vector3(0f, 0.95f, -0.03f), new Vector3(0.7f, 1.9f, 0.26f));
            bodyMesh.sharedMaterials = new[] { Dither("matBody"), Dither("matBodyTrim") };
            MeshRenderer helmet = Mesh("Helmet", head, new Vector3(0f, 0.1f, 0f), new Vector3(0.3f, 0.3f, 0.3f), Dither("matHelmet"));
            MeshRenderer gunMesh = Mesh("GunMesh", gun, new Vector3(0f, 0f, GunSize.z * 0.5f), GunSize, Dither("matGun"));
            MeshRenderer glow = Mesh("GlowShell", handR, Vector3.zero, new Vector3(0.08f, 0.08f, 0.08f), Glow("matGlow"));

            // The backpack belongs to the item display, not the base renderers, so its renderer is
            // reached only through that display's renderer list.
            Transform display = Node("DisplayBackpack(Clone)", chest, 0f, 0f, -0.2f);
            MeshRenderer backpack = Mesh("BackpackMesh", display, Vector3.zero, new Vector3(0.3f, 0.4f, 0.15f), Dither("matBackpack"));
            display.gameObject.AddComponent<ItemDisplay>().rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = backpack } };

            Animator animator = model.gameObject.AddComponent<Animator>();
            animator.AddLayer("Base Layer");
            animator.AddLayer("Body");
            animator.AddLayer("FullBody, Override");

            CharacterModel characterModel = model.gameObject.AddComponent<CharacterModel>();
            characterModel.body = body;
            // The backpack is left out of the base renderers.
            characterModel.baseRendererInfos = new Renderer[] { bodyMesh, helmet, gunMesh, glow }.Select(r => new CharacterModel.RendererInfo { renderer = r }).ToArray();

            // GameHost looks up "Head" to bob it and "Muzzle" for the muzzle flash.
            model.gameObject.AddComponent<ChildLocator>().transformPairs = new[]
            {
                new ChildLocator.NameTransformPair { name = "Head", transform = head },
                new ChildLocator.NameTransformPair { name = "Chest", transform = chest },
                new ChildLocator.NameTransformPair { name = "Muzzle", transform = muzzle },
                new ChildLocator.NameTransformPair { name = "HandL", transform = handL },
                new ChildLocator.NameTransformPair { name = "HandR", transform = handR },
            };
            HurtBoxGroup hurtBoxes = model.gameObject.AddComponent<HurtBoxGroup>();
            hurtBoxes.mainHurtBox = mainBox.gameObject.AddComponent<HurtBox>();
            // The head box marked as a sniper target and the main capsule make up the group.
            hurtBoxes.hurtBoxes = new[] { hurtBoxes.mainHurtBox, headBox };
            AimAnimator aim = model.gameObject.AddComponent<AimAnimator>();
            // The aim animator reads the body's input bank and direction component set up above.
            aim.inputBank = inputBank;
            aim.directionComponent = direction;
            return body;
        }
    }
}
