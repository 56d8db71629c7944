// Stand-in for the game's (RoR2) survivor bodies, masters, player controller, skills and the entity
// state machine whose main state steers the body each fixed step.
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public BodyIndex bodyIndex = BodyIndex.None;
        public VehicleSeat currentVehicle;
        public bool isSprinting;
        public float moveSpeed = 7f;
        private float aimTimer;

        public float radius { get; set; } = 0.5f;
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 footPosition => transform.position;
        public bool isAiming => aimTimer > 0f;

        public void SetAimTimer(float duration) => aimTimer = Mathf.Max(aimTimer, duration);

        /// <summary>The game's fixed step for the body: its state machines, then its turning.</summary>
        public void FixedStep(float deltaTime)
        {
            aimTimer = Mathf.Max(0f, aimTimer - deltaTime);
            foreach (EntityStateMachine machine in GetComponents<EntityStateMachine>()) machine.FixedUpdate();
            if (characterDirection) characterDirection.FixedStep(deltaTime);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;

        public Vector3 aimDirection { get; set; } = Vector3.forward;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 100f;

        public bool alive => health > 0f;
    }

    public class VehicleSeat : MonoBehaviour
    {
        public bool hidePassenger;
        public bool isSurvivorPod;
    }

    /// <summary>Turns the model toward moveVector each fixed step.</summary>
    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        private float currentYaw;

        public float yaw
        {
            get => currentYaw;
            set
            {
                currentYaw = value;
                if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, value, 0f);
            }
        }

        public void FixedStep(float deltaTime)
        {
            Vector3 flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude < 0.0001f) return;
            float wanted = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            float delta = Mathf.DeltaAngle(currentYaw, wanted);
            yaw = currentYaw + Mathf.Clamp(delta, -turnSpeed * deltaTime, turnSpeed * deltaTime);
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public CharacterBody body;

        public CharacterBody GetBody() => body;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public bool moveHeld;
        public bool sprintHeld;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public void Update() => On.RoR2.PlayerCharacterMasterController.Call(this);

        /// <summary>The player's input goes to the body: aim where the rig looks, run forward while held.</summary>
        internal void OriginalUpdate()
        {
            CharacterBody body = master ? master.GetBody() : null;
            CameraRigController rig = networkUser ? networkUser.cameraRigController : null;
            if (!body || !rig || !body.inputBank) return;
            body.inputBank.aimDirection = Quaternion.Euler(rig.pitch, rig.yaw, 0f) * Vector3.forward;
            body.inputBank.moveVector = moveHeld ? Quaternion.Euler(0f, rig.yaw, 0f) * Vector3.forward : Vector3.zero;
            body.isSprinting = sprintHeld;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill utility;
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public string animationLayer = "FullBody, Override";

        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>
        /// Runs the skill on every call, unlike the game, whose ExecuteIfReady first checks
        /// CanExecute and returns whether the skill ran.
        /// </summary>
        public void ExecuteIfReady() => OnExecute();

        public void OnExecute() => On.RoR2.GenericSkill.Call(this);

        /// <summary>The skill's animation plays on the model's full-body layer.</summary>
        internal void OriginalOnExecute()
        {
            ModelLocator locator = characterBody ? characterBody.modelLocator : null;
            Animator animator = locator && locator.modelTransform ? locator.modelTransform.GetComponent<Animator>() : null;
            int layer = animator ? animator.GetLayerIndex(animationLayer) : -1;
            if (layer >= 0) animator.Play(skillName, layer);
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;

        public void SetState(EntityStates.EntityState newState)
        {
            // The swap is bare: the game's EntityStateMachine calls OnExit on the old state and
            // OnEnter on the new one around it, while this stub calls neither and has no such
            // methods on EntityState.
            newState.outer = this;
            state = newState;
        }

        public void FixedUpdate() => state?.FixedUpdate();
    }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;

        public virtual void FixedUpdate() { }
    }

    public class GenericCharacterMain : EntityState
    {
        public override void FixedUpdate() => HandleMovements();

        public void HandleMovements() => On.EntityStates.GenericCharacterMain.Call(this);

        /// <summary>The body moves with the input and turns to it, or to the aim while aiming.</summary>
        internal void OriginalHandleMovements()
        {
            RoR2.CharacterBody body = outer ? outer.GetComponent<RoR2.CharacterBody>() : null;
            if (!body || !body.inputBank) return;
            Vector3 move = body.inputBank.moveVector;
            // The transform is shifted directly by the input each step, with no collision or
            // gravity, unlike the game, which passes the move to the body's CharacterMotor.
            body.transform.position += move * (body.moveSpeed * (body.isSprinting ? 1.45f : 1f) * Time.fixedDeltaTime);
            if (body.characterDirection) body.characterDirection.moveVector = body.isAiming ? body.inputBank.aimDirection : move;
        }
    }
}
