// Stand-in for the game's generated hook classes (On.RoR2.*, On.EntityStates.*): each hooked method
// of the game stand-in runs its hook chain, the latest hook outermost and `orig` reaching the original.
using System;

namespace On
{
    internal static class Chain
    {
        /// <summary>
        /// Unlike MonoMod hooks, which detour the game method when an event is subscribed, nothing
        /// is patched here: the chain is rebuilt from the event's invocation list on each call and
        /// wrapped in subscription order, so with hooks A then B the call runs B, whose orig runs
        /// A, whose orig runs the original.
        /// </summary>
        internal static TOrig Build<TOrig, THook>(TOrig original, THook hooks, Func<THook, TOrig, TOrig> wrap)
            where TOrig : Delegate where THook : Delegate
        {
            if (hooks == null) return original;
            foreach (Delegate hook in hooks.GetInvocationList()) original = wrap((THook)hook, original);
            return original;
        }
    }
}

namespace On.RoR2
{
    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_Update Update;

        internal static void Call(global::RoR2.PlayerCharacterMasterController self) =>
            Chain.Build<orig_Update, hook_Update>(s => s.OriginalUpdate(), Update, (h, o) => s => h(o, s))(self);
    }

    public static class CameraRigController
    {
        public delegate void orig_SetCameraState(global::RoR2.CameraRigController self, global::RoR2.CameraState cameraState);
        public delegate void hook_SetCameraState(orig_SetCameraState orig, global::RoR2.CameraRigController self, global::RoR2.CameraState cameraState);
        public static event hook_SetCameraState SetCameraState;

        internal static void Call(global::RoR2.CameraRigController self, global::RoR2.CameraState state) =>
            Chain.Build<orig_SetCameraState, hook_SetCameraState>((s, c) => s.OriginalSetCameraState(c), SetCameraState, (h, o) => (s, c) => h(o, s, c))(self, state);
    }

    public static class CharacterModel
    {
        public delegate void orig_UpdateMaterials(global::RoR2.CharacterModel self);
        public delegate void hook_UpdateMaterials(orig_UpdateMaterials orig, global::RoR2.CharacterModel self);
        public static event hook_UpdateMaterials UpdateMaterials;

        public delegate void orig_UpdateOverlays(global::RoR2.CharacterModel self);
        public delegate void hook_UpdateOverlays(orig_UpdateOverlays orig, global::RoR2.CharacterModel self);
        public static event hook_UpdateOverlays UpdateOverlays;

        internal static void CallUpdateMaterials(global::RoR2.CharacterModel self) =>
            Chain.Build<orig_UpdateMaterials, hook_UpdateMaterials>(s => s.OriginalUpdateMaterials(), UpdateMaterials, (h, o) => s => h(o, s))(self);

        internal static void CallUpdateOverlays(global::RoR2.CharacterModel self) =>
            Chain.Build<orig_UpdateOverlays, hook_UpdateOverlays>(s => s.OriginalUpdateOverlays(), UpdateOverlays, (h, o) => s => h(o, s))(self);
    }

    public static class GenericSkill
    {
        public delegate void orig_OnExecute(global::RoR2.GenericSkill self);
        public delegate void hook_OnExecute(orig_OnExecute orig, global::RoR2.GenericSkill self);
        public static event hook_OnExecute OnExecute;

        internal static void Call(global::RoR2.GenericSkill self) =>
            Chain.Build<orig_OnExecute, hook_OnExecute>(s => s.OriginalOnExecute(), OnExecute, (h, o) => s => h(o, s))(self);
    }

    public static class EffectComponent
    {
        public delegate void orig_Reset(global::RoR2.EffectComponent self);
        public delegate void hook_Reset(orig_Reset orig, global::RoR2.EffectComponent self);
        public static event hook_Reset Reset;

        internal static void Call(global::RoR2.EffectComponent self) =>
            Chain.Build<orig_Reset, hook_Reset>(s => s.OriginalReset(), Reset, (h, o) => s => h(o, s))(self);
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterMain
    {
        public delegate void orig_HandleMovements(global::EntityStates.GenericCharacterMain self);
        public delegate void hook_HandleMovements(orig_HandleMovements orig, global::EntityStates.GenericCharacterMain self);
        public static event hook_HandleMovements HandleMovements;

        internal static void Call(global::EntityStates.GenericCharacterMain self) =>
            Chain.Build<orig_HandleMovements, hook_HandleMovements>(s => s.OriginalHandleMovements(), HandleMovements, (h, o) => s => h(o, s))(self);
    }
}
