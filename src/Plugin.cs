/*
 * BepInEx calls Awake once at load time. Awake stores the logger before anything else so that
 * later steps can log through Plugin.Log. It then binds the settings before installing the hooks,
 * which read those entries when they fire.
 */
using BepInEx;
using BepInEx.Logging;
using RiskOfOptions;
using System;
using System.Reflection;
using UnityEngine;

namespace BetterFirstPerson
{
    /// <summary>
    /// The hard dependency means the plugin is not loaded unless Risk of Options is present.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.ixsatra.betterfirstperson";
        public const string Name = "Better First Person";
        public const string Version = "1.1.2";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;

            Settings.Bind(Config);
            LoadIcon();

            FirstPersonController.Install();
            MuzzleFlashes.Install();
        }

        private static void LoadIcon()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BetterFirstPerson.icon.png"))
                {
                    if (stream == null)
                    {
                        return;
                    }

                    // Stream.Read may return fewer bytes than asked for, so reading repeats until
                    // the array is full or a read returns nothing.
                    var data = new byte[stream.Length];
                    var read = 0;
                    while (read < data.Length)
                    {
                        var count = stream.Read(data, read, data.Length - read);
                        if (count <= 0)
                        {
                            break;
                        }

                        read += count;
                    }

                    // The 2 by 2 size is replaced by the image's own size when LoadImage succeeds.
                    var texture = new Texture2D(2, 2);
                    if (!texture.LoadImage(data))
                    {
                        return;
                    }

                    // The sprite covers the whole texture and has its pivot at the center.
                    ModSettingsManager.SetModIcon(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
                }
            }
            catch (Exception e)
            {
                // A failure only costs the icon, and loading goes on.
                Log.LogWarning("Mod icon not loaded: " + e.Message);
            }
        }
    }
}
