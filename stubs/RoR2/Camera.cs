// Stand-in for the game's (RoR2) camera rig: each frame it builds a third person camera state behind
// and above its target at the player's yaw and pitch, widened while sprinting, and sets it.
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public struct BlendableFloat
    {
        public float value;
        public float alpha;
    }

    public struct CharacterCameraParamsData
    {
        public BlendableFloat fov;

        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData { fov = new BlendableFloat { value = 60f, alpha = 1f } };

        /// <summary>Moves dest toward each of src's values by alpha times that value's own weight.</summary>
        public static void Blend(in CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float alpha)
        {
            float t = Mathf.Clamp01(alpha * src.fov.alpha);
            dest.fov.value = Mathf.Lerp(dest.fov.value, src.fov.value, t);
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
    }

    public class CameraRigController : MonoBehaviour
    {
        /// <summary>How much sprinting widens the view, as a ratio of the half angle's tangents.</summary>
        public const float SprintWidening = 1.3f;

        public Camera sceneCam;
        public float baseFov = 60f;
        public bool enableFading = true;
        public float pitch;
        public float yaw;
        public float distance = 5f;
        public float height = 1.6f;

        public GameObject target { get; set; }
        public bool hasOverride { get; set; }
        public CameraTargetParams targetParams => target ? target.GetComponent<CameraTargetParams>() : null;

        /// <summary>The game's frame: the camera state for the target, handed to SetCameraState.</summary>
        public void UpdateCamera()
        {
            CameraState state = new CameraState { rotation = Quaternion.Euler(pitch, yaw, 0f), fov = baseFov };
            Vector3 pivot = target ? target.transform.position + Vector3.up * height : transform.position;
            state.position = pivot - state.rotation * Vector3.forward * distance;
            CharacterBody body = target ? target.GetComponent<CharacterBody>() : null;
            if (body && body.isSprinting)
            {
                state.fov = 2f * Mathf.Atan(Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad) * SprintWidening) * Mathf.Rad2Deg;
            }
            SetCameraState(state);
        }

        public void SetCameraState(CameraState cameraState) => On.RoR2.CameraRigController.Call(this, cameraState);

        internal void OriginalSetCameraState(CameraState cameraState)
        {
            if (!sceneCam) return;
            sceneCam.transform.SetPositionAndRotation(cameraState.position, cameraState.rotation);
            sceneCam.fieldOfView = cameraState.fov;
        }
    }
}
