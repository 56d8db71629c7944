/*
 * Holds one survivor's body name, label and its three config entries.
 */
using BepInEx.Configuration;

namespace BetterFirstPerson
{
    internal sealed class SurvivorSettings
    {
        public string BodyName;
        public string Label;
        public ConfigEntry<float> WeaponLowering;
        public ConfigEntry<float> CameraHeight;
        public ConfigEntry<string> HeadPath;
    }
}
