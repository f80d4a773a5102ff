using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WardCores.Core;
using WardCores.Effects;
using WardCores.Patches;

namespace WardCores
{
    // Entry point only: bind the settings, check the game surface the patches need, apply the patches and
    // drive the per-frame updates.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(SyncGuid, SyncMinimumVersion)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "valheim.wardcores";
        public const string Name = "Ward Cores";
        public const string Version = "1.2.0";
        private const string SyncGuid = "_shudnal.ConditionalConfigSync";
        private const string SyncMinimumVersion = "1.0.10";

        internal static ManualLogSource Log;
        private static bool _ready;

        // The time in the log lines this mod writes, nothing more.
        internal static string Stamp()
        {
            return "[frame " + Time.frameCount + ", " + Time.time.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " s] ";
        }

        private void Awake()
        {
            Log = Logger;
            Settings.Bind(Config);

            // Every missing member is logged before giving up, so one run lists them all.
            List<string> missing = WardAccess.Resolve();
            if (missing.Count > 0)
            {
                foreach (string reason in missing)
                {
                    Log.LogError("Not found in this Valheim version: " + reason);
                }
                Log.LogError("Ward Cores stays off, nothing is patched.");
                return;
            }

            var harmony = new Harmony(Guid);
            try
            {
                WardPatches.Apply(harmony);
                DamagePatch.Apply(harmony);
                TooltipPatch.Apply(harmony);
                NumbersPatch.Apply(harmony);
            }
            catch (Exception ex)
            {
                harmony.UnpatchSelf();
                Log.LogError("Ward Cores stays off, patching failed: " + ex);
                return;
            }

            ItemIcons.Register();
            _ready = true;
            Log.LogInfo(Name + " " + Version + " ready");
        }

        // Once per frame, once the mod has started.
        private void Update()
        {
            // Nothing runs per frame unless startup finished patching.
            if (_ready)
            {
                FrostAura.Update(Time.deltaTime);
                NumbersPatch.FlushPayments(Time.deltaTime);
            }
        }

        // Late in the frame, the queued damage splashes are shown.
        private void LateUpdate()
        {
            // Runs without the ready check.
            DamagePatch.FlushSplashes();
        }
    }
}
