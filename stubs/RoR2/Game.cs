// Stand-in for the game (RoR2): catalogs, language, local users, pause, runs, layers and the load
// event. Plain classes with the fields the plug-in reads; written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RoR2
{
    public static class RoR2Application
    {
        public static Action onLoad;
        public static bool loadFinished;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public string displayNameToken;
    }

    public static class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = new SurvivorDef[0];

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;

        public static void SetSurvivorDefs(IEnumerable<SurvivorDef> defs) => survivorDefs = defs.ToArray();
    }

    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = new GameObject[0];

        public static void SetBodyPrefabs(IEnumerable<GameObject> prefabs) => bodyPrefabs = prefabs.ToArray();

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName);

        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodyPrefabs.Length ? bodyPrefabs[(int)index] : null;

        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;
    }

    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> strings = new Dictionary<string, Dictionary<string, string>>();

        public static void SetStringByToken(string language, string token, string text)
        {
            if (!strings.TryGetValue(language, out Dictionary<string, string> table)) strings[language] = table = new Dictionary<string, string>();
            table[token] = text;
        }

        /// <summary>The text of the token in the language; a missing one comes back as the token.</summary>
        public static string GetString(string token, string language) =>
            strings.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(token, out string text) ? text : token;
    }

    public class LocalUser
    {
        public EventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> localUsers = new List<LocalUser>();

        public static LocalUser GetFirstLocalUser() => localUsers.Count > 0 ? localUsers[0] : null;
    }

    public class NetworkUser : MonoBehaviour
    {
        public LocalUser localUser;
        public CameraRigController cameraRigController;
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public class Run : MonoBehaviour
    {
        public static event Action<Run> onRunDestroyGlobal;

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = Define(11, "World");
        public static readonly LayerIndex noDraw = Define(29, "NoDraw");

        public int intVal;

        public LayerMask mask => new LayerMask { value = intVal >= 0 ? 1 << intVal : 0 };

        private static LayerIndex Define(int layer, string name)
        {
            LayerMask.names[layer] = name;
            return new LayerIndex { intVal = layer };
        }
    }
}
