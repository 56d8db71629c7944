/*
 * Reports whether the local player is emoting by reading the emotes plugin's state through
 * reflection, so this code still works when that plugin is not installed. The first call runs Look
 * once. Look finds the plugin through BepInEx's chainloader and caches the static localMapper
 * member of its API type. Later calls read that mapper, then look up the mapper's currentClipName
 * member and cache it, keyed by the mapper's runtime type. Member and Read let each lookup accept
 * either a field or a property. Any exception while reading yields false, so callers treat an
 * unreadable plugin the same as no emote.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace BetterFirstPerson
{
    /// <summary>CustomEmotesAPI's view of the local pose, optional.</summary>
    /// <remarks>
    /// The API's mapper reports the clip that is driving the body, which
    /// tells whether the local player is emoting.
    /// </remarks>
    internal static class EmotesSupport
    {
        private const string EmotesGuid = "com.weliveinasociety.CustomEmotesAPI";

        /// <summary>
        /// Non-public flags are included so private members of the plugin can be found as well.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        private const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Set at the start of the first lookup, even when it fails, so the plugin search and its
        /// warning run at most once.
        /// </summary>
        private static bool looked;
        private static MemberInfo localMapper;
        private static MemberInfo clipName;
        /// <summary>
        /// The type clipName was resolved on; a mapper of another type forces a fresh lookup.
        /// </summary>
        private static Type clipOwner;

        /// <summary>True while the local player is in an emote pose.</summary>
        /// <remarks>Only the local player's mapper is read.</remarks>
        public static bool IsLocalEmotePlaying()
        {
            if (!looked)
            {
                Look();
            }

            if (localMapper == null)
            {
                return false;
            }

            try
            {
                object mapper = Read(localMapper, null);

                // The pattern test catches destroyed Unity objects, which test as false through
                // Unity's bool conversion but are not C# null.
                if (mapper == null || (mapper is UnityEngine.Object unity && !unity))
                {
                    return false;
                }

                Type mapperType = mapper.GetType();

                if (clipName == null || clipOwner != mapperType)
                {
                    clipOwner = mapperType;
                    clipName = Member(mapperType, "currentClipName", Instance);

                    if (clipName == null)
                    {
                        return false;
                    }
                }

                string clip = Read(clipName, mapper) as string;

                // An empty name and the literal "none" both count as no clip driving the body.
                return !string.IsNullOrEmpty(clip) && clip != "none";
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Look()
        {
            looked = true;

            try
            {
                PluginInfo emotes;

                // The bool test on Instance also stops the lookup when the plugin object exists
                // but has been destroyed.
                if (!Chainloader.PluginInfos.TryGetValue(EmotesGuid, out emotes) || !emotes.Instance)
                {
                    return;
                }

                // Passing false returns null instead of throwing when the type is absent, which
                // leaves localMapper null so every later call returns false at once.
                Type api = emotes.Instance.GetType().Assembly.GetType("EmotesAPI.CustomEmotesAPI", false);

                if (api != null)
                {
                    localMapper = Member(api, "localMapper", Static);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("CustomEmotesAPI found but not readable: " + e.Message);
            }
        }

        /// <summary>
        /// A field wins over a property of the same name; null comes back when neither exists.
        /// </summary>
        private static MemberInfo Member(Type type, string name, BindingFlags flags)
        {
            FieldInfo field = type.GetField(name, flags);

            if (field != null)
            {
                return field;
            }

            return type.GetProperty(name, flags);
        }

        /// <summary>
        /// A null target reads a static member; any MemberInfo that is neither a field nor a
        /// property yields null.
        /// </summary>
        private static object Read(MemberInfo member, object target)
        {
            FieldInfo field = member as FieldInfo;

            if (field != null)
            {
                return field.GetValue(target);
            }

            PropertyInfo property = member as PropertyInfo;

            return property == null ? null : property.GetValue(target, null);
        }
    }
}
