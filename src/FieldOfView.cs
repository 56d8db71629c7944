using RoR2;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>Turns the configured field of view and the game's own widening into the camera's vertical angle.</summary>
    internal static class FieldOfView
    {
        /// <summary>
        /// Upper limit on the ratio of tangents, so the game's widening can raise the tangent of
        /// the half angle by at most 41 percent.
        /// </summary>
        private const float MaxWidening = 1.41f;

        private static float TanHalf(float fov)
        {
            return Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
        }

        public static float VerticalToHorizontal(float verticalFov, float aspect)
        {
            // Example: a vertical angle of 60 at aspect 16/9 gives 2·atan(0.577·1.778), which is
            // about 91.5 horizontal.
            return 2f * Mathf.Atan(TanHalf(verticalFov) * aspect) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The configured horizontal angle as a vertical one, widened by as
        /// much as the game widens its own (sprinting), within limits.
        /// </summary>
        public static float Compute(CameraRigController rig, float gameFov, float aspect, out float baseFov)
        {
            baseFov = rig ? rig.baseFov : 60f;
            CameraTargetParams targetParams = rig ? rig.targetParams : null;

            if (targetParams && targetParams.cameraParams)
            {
                CharacterCameraParamsData data = CharacterCameraParamsData.basic;
                // Blending at weight 1 over the basic defaults gives the body's full camera
                // parameters, and only a usable fov replaces the rig's base.
                CharacterCameraParamsData.Blend(in targetParams.cameraParams.data, ref data, 1f);

                if (data.fov.value > 1f)
                {
                    baseFov = data.fov.value;
                }
            }

            // The setting is horizontal; dividing the tangent by the aspect turns it into a
            // vertical one. The aspect floor prevents division by zero.
            float tanHalf = TanHalf(Mathf.Clamp(Settings.FieldOfView.Value, 30f, 170f)) / Mathf.Max(aspect, 0.01f);

            // Without a usable game or base angle there is no widening to measure, so the plain
            // configured angle is returned.
            if (gameFov < 1f || baseFov < 1f)
            {
                return 2f * Mathf.Atan(tanHalf) * Mathf.Rad2Deg;
            }

            // Widening is measured as a ratio of tangents rather than of angles, so it scales the
            // image the same way the game does.
            float widening = TanHalf(gameFov) / TanHalf(baseFov);

            if (widening > 1f)
            {
                float effect = Mathf.Clamp01(Settings.SprintFovEffect.Value);
                // Example: a ratio of 1.6 is first capped at 1.41, and an effect of 0.5 then gives
                // 1.205. Narrowing below 1 is passed through unchanged.
                widening = 1f + (Mathf.Min(widening, MaxWidening) - 1f) * effect;
            }

            return Mathf.Clamp(2f * Mathf.Atan(tanHalf * widening) * Mathf.Rad2Deg, 1f, 170f);
        }
    }
}
