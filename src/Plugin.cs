/*
 * Entry point loaded by BepInEx. Load publishes the logger and config as statics, stops early when
 * disabled, and otherwise registers WinterRunner with Il2Cpp and attaches it, so its per-frame
 * Update starts.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SotfRealisticWinter;

[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "com.local.sotf.realisticwinter";
    public const string Name = "Sons Realistic Winter";
    public const string Version = "0.3.0";

    internal static ManualLogSource Logger = null!;
    internal static WinterConfig Cfg = null!;

    public override void Load()
    {
        // This is set first, because later steps and the other classes log through this static.
        Logger = Log;
        Cfg = new WinterConfig(Config);

        if (!Cfg.Enabled.Value)
        {
            Log.LogInfo("Disabled in config (General.Enabled = false).");
            return;
        }

        // Registration must come before AddComponent, which can only create a type already known
        // to Il2Cpp.
        ClassInjector.RegisterTypeInIl2Cpp<WinterRunner>();
        AddComponent<WinterRunner>();

        Log.LogInfo($"{Name} {Version} loaded. " +
                    $"PerfProfile={Cfg.Profile.Value}, " +
                    $"update every {Cfg.UpdateInterval:0.0}s, {Cfg.MaterialsPerTick} materials/tick.");
        // The warning fires only when both names are empty; one filled name is enough.
        if (string.IsNullOrWhiteSpace(Cfg.GroundProperty.Value) &&
            string.IsNullOrWhiteSpace(Cfg.RoofProperty.Value))
        {
            Log.LogWarning("Targets.GroundProperty / RoofProperty are empty: the simulation runs but nothing is drawn yet. " +
                           "Run the probe (see README) and fill them in.");
        }
    }
}
