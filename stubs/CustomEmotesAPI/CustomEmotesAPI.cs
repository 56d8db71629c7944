// Stand-in for the emotes mod: the plug-in type and the local player's bone mapper, whose
// currentClipName is the clip playing ("none" when nothing plays).
using BepInEx;
using UnityEngine;

namespace EmotesAPI
{
    [BepInPlugin("com.weliveinasociety.CustomEmotesAPI", "Custom Emotes API", "1.0.0")]
    public class CustomEmotesAPI : BaseUnityPlugin
    {
        public static BoneMapper localMapper;
    }

    public class BoneMapper : MonoBehaviour
    {
        public string currentClipName = "none";
    }
}
