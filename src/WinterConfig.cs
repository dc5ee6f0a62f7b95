/*
 * Declares the mod's settings as BepInEx config entries and derives the values the rest of the mod
 * reads. The constructor binds every entry to the given ConfigFile once, each with a default and,
 * where a ConfigDescription carries an AcceptableValueRange, a clamp. The properties at the bottom
 * turn the Preset and Profile choices into concrete numbers. Each property falls back to the
 * matching user entry when the enum value is not one of its named arms. They read the entries'
 * Value on every access and cache nothing, so a setting changed while the game runs shows up on
 * the next read.
 */
using BepInEx.Configuration;

namespace SotfRealisticWinter;

/// <summary>
/// All user-facing settings.
/// </summary>
public sealed class WinterConfig
{
    // ------------------------------------------------------------------ General
    public readonly ConfigEntry<bool> Enabled;
    /// <summary>
    /// Bound with a plain string description, so there is no range and any int is accepted.
    /// </summary>
    public readonly ConfigEntry<int> Seed;
    /// <summary>
    /// Values outside 1..120 are clamped by BepInEx when they are loaded from the file or assigned,
    /// so readers never see 0 or negative minutes.
    /// </summary>
    public readonly ConfigEntry<float> VirtualDayMinutes;
    /// <summary>
    /// Inside this class it is read only by the fallback arm of EffColdDays. That arm is taken by
    /// every preset except Heavy and Kamchatka, so Normal uses this value as well as Custom.
    /// </summary>
    public readonly ConfigEntry<float> ColdDays;
    /// <summary>
    /// Read only through EffThawDays, where Heavy and Kamchatka replace it with 3.
    /// </summary>
    public readonly ConfigEntry<float> ThawDays;
    public readonly ConfigEntry<bool> LoopCycle;
    /// <summary>
    /// Read only through EffColdMeanC. The range caps it at 0 C, so the cold phase mean can never
    /// be set above freezing.
    /// </summary>
    public readonly ConfigEntry<float> ColdMeanC;
    /// <summary>
    /// Read only through EffThawMeanC. The range keeps it at or above 0 C.
    /// </summary>
    public readonly ConfigEntry<float> ThawMeanC;
    /// <summary>
    /// No preset overrides this value, and it has no Eff counterpart here.
    /// </summary>
    public readonly ConfigEntry<float> DailySwingC;

    // --------------------------------------------------------------- Intensity
    public readonly ConfigEntry<WinterPreset> Preset;
    /// <summary>
    /// Not folded into any Eff value in this class, so it applies on top of whatever the preset
    /// yields.
    /// </summary>
    public readonly ConfigEntry<float> SnowIntensity;
    public readonly ConfigEntry<float> MeltSpeed;
    public readonly ConfigEntry<float> MaxGroundCover;
    public readonly ConfigEntry<float> MaxRoofCover;
    public readonly ConfigEntry<float> RoofAccumulation;
    public readonly ConfigEntry<float> RoofMelt;
    public readonly ConfigEntry<float> StartGroundCover;
    public readonly ConfigEntry<float> StartRoofCover;

    // ------------------------------------------------------------- Performance
    public readonly ConfigEntry<PerfProfile> Profile;
    /// <summary>
    /// Read only by the fallback arm of UpdateInterval.
    /// </summary>
    public readonly ConfigEntry<float> CustomUpdateInterval;
    /// <summary>
    /// Read only by MaterialsPerTick's fallback arm, and range-clamped to at least 1.
    /// </summary>
    public readonly ConfigEntry<int> CustomMaterialsPerTick;
    /// <summary>
    /// Read only through ChangeEpsilon. The range floor of 0.001 keeps the Custom threshold above
    /// zero.
    /// </summary>
    public readonly ConfigEntry<float> CustomChangeEpsilon;
    /// <summary>
    /// Unlike the Custom entries above, this does not depend on Profile and applies under every
    /// profile.
    /// </summary>
    public readonly ConfigEntry<float> MaterialRescanSeconds;
    /// <summary>
    /// Also independent of Profile.
    /// </summary>
    public readonly ConfigEntry<float> SmoothingSeconds;

    // ------------------------------------------------------------------ Targets
    public readonly ConfigEntry<string> GroundProperty;
    public readonly ConfigEntry<string> RoofProperty;
    public readonly ConfigEntry<bool> ApplyGlobals;
    public readonly ConfigEntry<bool> ApplyMaterials;
    public readonly ConfigEntry<bool> ReapplyGlobalsEveryTick;

    // -------------------------------------------------------------------- Probe
    public readonly ConfigEntry<bool> ProbeEnabled;
    /// <summary>
    /// Kept as a string, so any text is stored. Nothing in this class checks it against KeyCode
    /// names.
    /// </summary>
    public readonly ConfigEntry<string> ProbeHotkey;
    /// <summary>
    /// The config key is "AutoRunDelaySeconds", not the field name. Renaming the key string moves
    /// where the value is stored, while renaming the field does not.
    /// </summary>
    public readonly ConfigEntry<float> ProbeAutoDelaySeconds;
    /// <summary>
    /// One comma-separated string. It is stored as typed, without splitting or lower-casing here.
    /// </summary>
    public readonly ConfigEntry<string> ProbeKeywords;
    public readonly ConfigEntry<int> ProbeMaxLines;

    // ----------------------------------------------------------------- Grains
    public readonly ConfigEntry<bool> GrainsEnabled;
    /// <summary>
    /// Bound under the key "CustomRadius". Read only through GrainRadius when Profile is not Low,
    /// Medium or High.
    /// </summary>
    public readonly ConfigEntry<float> CustomGrainRadius;
    /// <summary>
    /// Read only through FlakesPerSecond's fallback arm.
    /// </summary>
    public readonly ConfigEntry<float> CustomFlakesPerSecond;
    /// <summary>
    /// Read only through MaxCells's fallback arm.
    /// </summary>
    public readonly ConfigEntry<int> CustomMaxCells;
    /// <summary>
    /// Read only through MaxRaysPerFrame's fallback arm.
    /// </summary>
    public readonly ConfigEntry<int> CustomMaxRaysPerFrame;
    /// <summary>
    /// Read only through CellSize's fallback arm.
    /// </summary>
    public readonly ConfigEntry<float> CustomCellSize;
    /// <summary>
    /// Read only through EffDepthPerDay, which ignores it for Normal, Heavy and Kamchatka.
    /// </summary>
    public readonly ConfigEntry<float> DepthPerVirtualDay;
    /// <summary>
    /// Read only through EffMaxDepth. The range allows 0, and 0 is the no-limit value per its
    /// description.
    /// </summary>
    public readonly ConfigEntry<float> MaxDepthMeters;
    /// <summary>
    /// Read only through EffMelt's fallback arm.
    /// </summary>
    public readonly ConfigEntry<float> MeltMetersPerDegreeDay;
    public readonly ConfigEntry<float> DriftStrength;
    public readonly ConfigEntry<float> WindDirectionDeg;
    public readonly ConfigEntry<float> ShelterMeters;
    public readonly ConfigEntry<float> TrenchRadius;
    public readonly ConfigEntry<float> TrenchDepth;
    public readonly ConfigEntry<float> MaxSlopeDeg;
    /// <summary>
    /// Bound under the key "SkipMovingObjects".
    /// </summary>
    public readonly ConfigEntry<bool> SkipMoving;
    public readonly ConfigEntry<float> RayStartHeight;
    /// <summary>
    /// These keyword and layer lists are single comma-separated strings. Like the other list
    /// entries, they are not parsed or validated in this class.
    /// </summary>
    public readonly ConfigEntry<string> WaterLayers;
    public readonly ConfigEntry<string> WaterKeywords;
    public readonly ConfigEntry<string> IceKeywords;
    public readonly ConfigEntry<string> IgnoreKeywords;
    public readonly ConfigEntry<bool> SnowOnLiquidWater;
    public readonly ConfigEntry<float> WaterFreezeDays;
    public readonly ConfigEntry<float> WaterThawDays;
    public readonly ConfigEntry<float> WaterFreezeThreshold;
    /// <summary>
    /// Bound under the key "Color". The "r,g,b" text is not parsed or range-checked here.
    /// </summary>
    public readonly ConfigEntry<string> GrainColor;
    /// <summary>
    /// Bound under the key "Shader". "Auto" is only a default string, and this class gives it no
    /// special handling.
    /// </summary>
    public readonly ConfigEntry<string> GrainShader;
    public readonly ConfigEntry<bool> UseInstancing;
    public readonly ConfigEntry<string> IgnoreSceneKeywords;
    public readonly ConfigEntry<bool> DebugForceSnow;
    /// <summary>
    /// Both hotkeys are strings like ProbeHotkey and are not checked here.
    /// </summary>
    public readonly ConfigEntry<string> DebugForceKey;
    public readonly ConfigEntry<string> ClearKey;
    /// <summary>
    /// The range allows 0, which the description uses for off.
    /// </summary>
    public readonly ConfigEntry<float> StatsEverySeconds;

    /// <summary>
    /// Each Bind either creates the key with its default or loads the stored value, and returns the
    /// entry kept in the readonly field. The fields are assigned only here, so the entry objects
    /// stay fixed for the lifetime of the instance, while their Value can still change. Entries are
    /// identified by section plus key. That is why the three "Enabled" keys in General, Probe and
    /// Grains are separate settings.
    /// </summary>
    public WinterConfig(ConfigFile c)
    {
        Enabled = c.Bind("1. General", "Enabled", true,
            "Master switch for the whole mod.");
        // The default 1337 applies only when the file has no stored Seed.
        Seed = c.Bind("1. General", "Seed", 1337,
            "Seed of the standalone weather generator (same seed = same winter).");
        // The range is passed through ConfigDescription. The plain-string overload used for
        // Enabled gives no clamp.
        VirtualDayMinutes = c.Bind("1. General", "VirtualDayMinutes", 20f,
            new ConfigDescription("Real minutes per simulated day of the mod's own weather clock. Not read from the game yet.", new AcceptableValueRange<float>(1f, 120f)));
        ColdDays = c.Bind("1. General", "ColdDays", 6f,
            new ConfigDescription("Length of the cold/snowy phase, in simulated days.", new AcceptableValueRange<float>(1f, 60f)));
        ThawDays = c.Bind("1. General", "ThawDays", 3f,
            new ConfigDescription("Length of the warm phase when snow melts, in simulated days.", new AcceptableValueRange<float>(0.5f, 60f)));
        LoopCycle = c.Bind("1. General", "LoopCycle", true,
            "Repeat cold -> thaw. If false: one winter, then permanent thaw.");
        ColdMeanC = c.Bind("1. General", "ColdMeanC", -5f,
            new ConfigDescription("Mean temperature in the cold phase (C).", new AcceptableValueRange<float>(-30f, 0f)));
        ThawMeanC = c.Bind("1. General", "ThawMeanC", 4f,
            new ConfigDescription("Mean temperature in the thaw phase (C).", new AcceptableValueRange<float>(0f, 20f)));
        DailySwingC = c.Bind("1. General", "DailySwingC", 4f,
            new ConfigDescription("Day/night temperature swing (+/- C).", new AcceptableValueRange<float>(0f, 15f)));

        // The key is "WinterPreset", not "Preset". Normal does not switch to Custom values
        // wholesale: it still falls through to ColdDays, ThawDays, ColdMeanC and ThawMeanC via the
        // default arms of the phase properties.
        Preset = c.Bind("2. Intensity", "WinterPreset", WinterPreset.Kamchatka,
            "Normal = about half a metre at peak. Heavy = about 2 m. Kamchatka = about 5-6 m, 12 days " +
            "of hard frost, frequent storms, NO depth limit. Custom = use the values in 1. General and 6. Grains. " +
            "(Peaks measured on a Python mirror of the model, not in the game.)");
        SnowIntensity = c.Bind("2. Intensity", "SnowIntensity", 1f,
            new ConfigDescription("Multiplier on top of the preset. 0.3 = light, 1 = as the preset says, 5 = five times more snow.", new AcceptableValueRange<float>(0.05f, 50f)));
        MeltSpeed = c.Bind("2. Intensity", "MeltSpeed", 1f,
            new ConfigDescription("How fast snow melts when it is above 0 C.", new AcceptableValueRange<float>(0.05f, 20f)));
        MaxGroundCover = c.Bind("2. Intensity", "MaxGroundCover", 1f,
            new ConfigDescription("Cap for ground coverage, 0..1.", new AcceptableValueRange<float>(0f, 1f)));
        MaxRoofCover = c.Bind("2. Intensity", "MaxRoofCover", 1f,
            new ConfigDescription("Cap for roof coverage, 0..1.", new AcceptableValueRange<float>(0f, 1f)));
        RoofAccumulation = c.Bind("2. Intensity", "RoofAccumulation", 1f,
            new ConfigDescription("Roof build-up relative to ground.", new AcceptableValueRange<float>(0f, 3f)));
        RoofMelt = c.Bind("2. Intensity", "RoofMelt", 0.7f,
            new ConfigDescription("Roof melt relative to ground. <1 = snow stays on roofs longer than on the ground.", new AcceptableValueRange<float>(0f, 3f)));
        StartGroundCover = c.Bind("2. Intensity", "StartGroundCover", 0f,
            new ConfigDescription("Ground coverage at game start, 0..1.", new AcceptableValueRange<float>(0f, 1f)));
        StartRoofCover = c.Bind("2. Intensity", "StartRoofCover", 0f,
            new ConfigDescription("Roof coverage at game start, 0..1.", new AcceptableValueRange<float>(0f, 1f)));

        // The default Low selects the smallest numbers in every Profile-based property below.
        Profile = c.Bind("3. Performance", "Profile", PerfProfile.Low,
            "Low = weakest PCs (rare, small updates). Medium / High = smoother. Custom = use the Custom* values below.");
        CustomUpdateInterval = c.Bind("3. Performance", "CustomUpdateInterval", 1f,
            new ConfigDescription("Seconds between simulation ticks (Custom only).", new AcceptableValueRange<float>(0.1f, 10f)));
        CustomMaterialsPerTick = c.Bind("3. Performance", "CustomMaterialsPerTick", 24,
            new ConfigDescription("Max materials written per tick (Custom only).", new AcceptableValueRange<int>(1, 1000)));
        CustomChangeEpsilon = c.Bind("3. Performance", "CustomChangeEpsilon", 0.01f,
            new ConfigDescription("Min coverage change before anything is re-applied (Custom only).", new AcceptableValueRange<float>(0.001f, 0.2f)));
        MaterialRescanSeconds = c.Bind("3. Performance", "MaterialRescanSeconds", 180f,
            new ConfigDescription("How often to re-search the scene for materials that have the target properties. 0 = only after scene change.", new AcceptableValueRange<float>(0f, 3600f)));
        SmoothingSeconds = c.Bind("3. Performance", "SmoothingSeconds", 4f,
            new ConfigDescription("Easing of the displayed value towards the simulated one.", new AcceptableValueRange<float>(0f, 60f)));

        // The empty default is stored as is, and no check is made here.
        GroundProperty = c.Bind("4. Targets", "GroundProperty", "",
            "Shader property (float, 0..1) that controls ground snow. EMPTY until you found the real name with the probe.");
        // Nothing here compares it with GroundProperty, so both may hold the same name.
        RoofProperty = c.Bind("4. Targets", "RoofProperty", "",
            "Shader property (float, 0..1) that controls roof/structure snow. EMPTY until found with the probe. May equal GroundProperty if the game has only one.");
        ApplyGlobals = c.Bind("4. Targets", "ApplyGlobals", true,
            "Write the values with Shader.SetGlobalFloat.");
        ApplyMaterials = c.Bind("4. Targets", "ApplyMaterials", false,
            "Also write the values into every material that has these properties (slower, time-sliced).");
        ReapplyGlobalsEveryTick = c.Bind("4. Targets", "ReapplyGlobalsEveryTick", true,
            "Re-send globals each tick in case the game resets them.");

        ProbeEnabled = c.Bind("5. Probe", "Enabled", true,
            "Allow the recon probe (writes BepInEx/SotfRealisticWinter_probe.txt).");
        // The stored text is read through ProbeHotkey.Value, which may hold any string.
        ProbeHotkey = c.Bind("5. Probe", "Hotkey", "F8",
            "Unity KeyCode name that runs the probe in game. Ignored if the game does not use legacy Input.");
        // Clamped to 0..1800 seconds.
        ProbeAutoDelaySeconds = c.Bind("5. Probe", "AutoRunDelaySeconds", 0f,
            new ConfigDescription("If > 0: run the probe once this many seconds after start (use ~120 and load a world). 0 = off.", new AcceptableValueRange<float>(0f, 1800f)));
        // The default is split across two lines only for readability. Bind receives it as one
        // string.
        ProbeKeywords = c.Bind("5. Probe", "Keywords",
            "snow,season,winter,weather,frozen,freeze,ice,wet,temperature,cold,melt,frost",
            "Comma-separated, case-insensitive. Types, shaders and shader properties containing any of these are listed.");
        ProbeMaxLines = c.Bind("5. Probe", "MaxLines", 1500,
            new ConfigDescription("Hard cap for the probe file.", new AcceptableValueRange<int>(100, 20000)));

        // The description is a concatenated string literal, so the parts join without separators
        // beyond the spaces written in them.
        GrainsEnabled = c.Bind("6. Grains", "Enabled", true,
            "Snow built flake by flake around the player: where a flake lands a small grain appears, " +
            "more flakes make it grow until it merges into cover. Needs no game hook.");
        // The key is "CustomRadius" while the field is CustomGrainRadius.
        CustomGrainRadius = c.Bind("6. Grains", "CustomRadius", 10f,
            new ConfigDescription("Metres around the camera where grains are made (Profile = Custom only).", new AcceptableValueRange<float>(3f, 30f)));
        CustomFlakesPerSecond = c.Bind("6. Grains", "CustomFlakesPerSecond", 110f,
            new ConfigDescription("Flake landings per second at full snowfall (Custom only).", new AcceptableValueRange<float>(5f, 1000f)));
        CustomMaxCells = c.Bind("6. Grains", "CustomMaxCells", 2500,
            new ConfigDescription("Max snow patches kept at once (Custom only).", new AcceptableValueRange<int>(100, 20000)));
        CustomMaxRaysPerFrame = c.Bind("6. Grains", "CustomMaxRaysPerFrame", 8,
            new ConfigDescription("Max physics rays per frame (Custom only).", new AcceptableValueRange<int>(1, 64)));
        CustomCellSize = c.Bind("6. Grains", "CustomCellSize", 0.45f,
            new ConfigDescription("Patch size in metres (Custom only).", new AcceptableValueRange<float>(0.2f, 1.5f)));
        // Binding order does not matter. Each entry is independent, and this one has no preset or
        // profile override.
        MaxSlopeDeg = c.Bind("6. Grains", "MaxSlopeDeg", 55f,
            new ConfigDescription("Snow does not stay on surfaces steeper than this.", new AcceptableValueRange<float>(5f, 89f)));
        DepthPerVirtualDay = c.Bind("6. Grains", "DepthPerVirtualDay", 1f,
            new ConfigDescription("Custom preset: metres of snow per simulated day at full snowfall (Kamchatka preset = 1.0). Not limited by the mod.", new AcceptableValueRange<float>(0.001f, 1000f)));
        // Range minimum 0 admits the no-limit value. Under Kamchatka this entry is bypassed,
        // because EffMaxDepth hard-codes 0.
        MaxDepthMeters = c.Bind("6. Grains", "MaxDepthMeters", 0f,
            new ConfigDescription("Custom preset: deepest snow in metres. 0 = NO LIMIT.", new AcceptableValueRange<float>(0f, 10000f)));
        MeltMetersPerDegreeDay = c.Bind("6. Grains", "MeltMetersPerDegreeDay", 1.5f,
            new ConfigDescription("Custom preset: metres melted per degree above 0 C per simulated day.", new AcceptableValueRange<float>(0.001f, 1000f)));
        // No preset or profile override. Read directly from the entry.
        DriftStrength = c.Bind("6. Grains", "DriftStrength", 1f,
            new ConfigDescription("Wind drifts: snow piles up behind walls and rocks (0 = off, 2 = extreme), open ground gets a bit less.", new AcceptableValueRange<float>(0f, 5f)));
        // The range includes both 0 and 360, which name the same heading.
        WindDirectionDeg = c.Bind("6. Grains", "WindDirectionDeg", 45f,
            new ConfigDescription("Direction the wind blows TOWARDS, degrees in the world X/Z plane.", new AcceptableValueRange<float>(0f, 360f)));
        ShelterMeters = c.Bind("6. Grains", "ShelterMeters", 8f,
            new ConfigDescription("How far upwind an obstacle can be and still make a drift behind it.", new AcceptableValueRange<float>(1f, 40f)));
        TrenchRadius = c.Bind("6. Grains", "TrenchRadius", 3f,
            new ConfigDescription("Snow is shown low around the player (like a dug path) because the mod cannot lift the player onto the snow. 0 = off (then deep snow can cover the camera).", new AcceptableValueRange<float>(0f, 20f)));
        TrenchDepth = c.Bind("6. Grains", "TrenchDepth", 0.6f,
            new ConfigDescription("Snow depth shown right next to the player, metres.", new AcceptableValueRange<float>(0f, 3f)));
        // The key is "SkipMovingObjects".
        SkipMoving = c.Bind("6. Grains", "SkipMovingObjects", true,
            "Do not put snow on colliders that belong to a Rigidbody (people, animals, logs, items).");
        RayStartHeight = c.Bind("6. Grains", "RayStartHeight", 25f,
            new ConfigDescription("Flakes start this many metres above the camera.", new AcceptableValueRange<float>(5f, 100f)));
        // The description concatenates two literals.
        WaterLayers = c.Bind("6. Grains", "WaterLayers", "Water",
            "Comma-separated Unity layer NAMES of water volumes. Empty = do not look for water by layer. " +
            "Whether the game uses this layer is not confirmed.");
        WaterKeywords = c.Bind("6. Grains", "WaterKeywords", "water,ocean,lake,river,swamp,pond",
            "A collider/layer/material whose name contains one of these counts as water.");
        IceKeywords = c.Bind("6. Grains", "IceKeywords", "ice,frozen",
            "Names containing these count as solid ice (snow always settles).");
        IgnoreKeywords = c.Bind("6. Grains", "IgnoreKeywords", "player,cannibal,mutant,enemy,creature,animal",
            "Names containing these never get snow.");
        // A plain bool with no range. The WaterFreeze* settings below have no preset override.
        SnowOnLiquidWater = c.Bind("6. Grains", "SnowOnLiquidWater", false,
            "If false, flakes melt on open water and settle only after the water has frozen.");
        WaterFreezeDays = c.Bind("6. Grains", "WaterFreezeDays", 2f,
            new ConfigDescription("Days of hard frost for water to freeze solid (mod's own model).", new AcceptableValueRange<float>(0.1f, 30f)));
        WaterThawDays = c.Bind("6. Grains", "WaterThawDays", 1.5f,
            new ConfigDescription("Days of thaw for ice to melt completely.", new AcceptableValueRange<float>(0.1f, 30f)));
        // Clamped to 0.05..1, so the threshold can never be exactly 0.
        WaterFreezeThreshold = c.Bind("6. Grains", "WaterFreezeThreshold", 0.6f,
            new ConfigDescription("Ice level (0..1) from which snow settles on water.", new AcceptableValueRange<float>(0.05f, 1f)));
        // The key is "Color".
        GrainColor = c.Bind("6. Grains", "Color", "0.95,0.97,1.0",
            "Grain colour as r,g,b (0..1).");
        // The key is "Shader".
        GrainShader = c.Bind("6. Grains", "Shader", "Auto",
            "Shader for the grains. Auto tries HDRP/Lit, URP/Lit, Standard, then unlit ones. Or type an exact shader name.");
        UseInstancing = c.Bind("6. Grains", "UseInstancing", true,
            "GPU instancing (few draw calls). If the grains are invisible or pink, set false.");
        // A single comma-separated string, checked nowhere in this class.
        IgnoreSceneKeywords = c.Bind("6. Grains", "IgnoreSceneKeywords", "title",
            "No grains while the active scene name contains one of these. Empty = always on. The scene name is written to the log.");
        DebugForceSnow = c.Bind("6. Grains", "DebugForceSnow", false,
            "Test mode: constant heavy snowfall at -5 C, ignoring the mod's weather.");
        DebugForceKey = c.Bind("6. Grains", "DebugForceKey", "F9",
            "Toggles test snowfall in game.");
        ClearKey = c.Bind("6. Grains", "ClearKey", "F10",
            "Removes all grains.");
        // Clamped to 0..600 seconds.
        StatsEverySeconds = c.Bind("6. Grains", "StatsEverySeconds", 30f,
            new ConfigDescription("Write grain statistics to the log every N seconds. 0 = off.", new AcceptableValueRange<float>(0f, 600f)));
    }

    /// <summary>
    /// Low gives 2 s, Medium 1 s and High 0.4 s. Any other Profile value, such as Custom, returns
    /// CustomUpdateInterval. For example, Custom with CustomUpdateInterval at 0.5 yields 0.5, and
    /// an entered 0.05 would already have been clamped to 0.1.
    /// </summary>
    public float UpdateInterval => Profile.Value switch
    {
        PerfProfile.Low => 2f,
        PerfProfile.Medium => 1f,
        PerfProfile.High => 0.4f,
        _ => CustomUpdateInterval.Value,
    };

    /// <summary>
    /// Low 6, Medium 24, High 96. The default Custom value of 24 matches Medium.
    /// </summary>
    public int MaterialsPerTick => Profile.Value switch
    {
        PerfProfile.Low => 6,
        PerfProfile.Medium => 24,
        PerfProfile.High => 96,
        _ => CustomMaterialsPerTick.Value,
    };

    /// <summary>
    /// Normal 0.35, Heavy 0.6, Kamchatka 1.0. The default of DepthPerVirtualDay equals the
    /// Kamchatka number, so Custom with untouched settings deposits like Kamchatka per day.
    /// </summary>
    public float EffDepthPerDay => Preset.Value switch
    {
        WinterPreset.Normal => 0.35f,
        WinterPreset.Heavy => 0.6f,
        WinterPreset.Kamchatka => 1.0f,
        _ => DepthPerVirtualDay.Value,
    };

    /// <summary>
    /// Kamchatka returns 0, the same no-limit value MaxDepthMeters uses for Custom. Normal caps at
    /// 3 and Heavy at 8.
    /// </summary>
    public float EffMaxDepth => Preset.Value switch
    {
        WinterPreset.Normal => 3f,
        WinterPreset.Heavy => 8f,
        WinterPreset.Kamchatka => 0f, // No depth limit
        _ => MaxDepthMeters.Value,
    };

    /// <summary>
    /// Normal 0.6, Heavy 1.5, Kamchatka 2.5. Custom reads MeltMetersPerDegreeDay, whose default of
    /// 1.5 equals Heavy. MeltSpeed is not applied here.
    /// </summary>
    public float EffMelt => Preset.Value switch
    {
        WinterPreset.Normal => 0.6f,
        WinterPreset.Heavy => 1.5f,
        WinterPreset.Kamchatka => 2.5f,
        _ => MeltMetersPerDegreeDay.Value,
    };

    // Weather phase lengths: Heavy/Kamchatka stay cold longer so a deep winter
    // is reachable.
    public float EffColdDays => Preset.Value switch
    {
        WinterPreset.Heavy => 8f,
        WinterPreset.Kamchatka => 12f,
        _ => ColdDays.Value,
    };

    /// <summary>
    /// This property and EffColdDays, EffColdMeanC and EffThawMeanC name only Heavy and Kamchatka.
    /// Normal and Custom both get the user entries, so with defaults a Normal cycle is 6 cold days
    /// and 3 thaw days.
    /// </summary>
    public float EffThawDays => Preset.Value switch
    {
        WinterPreset.Heavy => 3f,
        WinterPreset.Kamchatka => 3f,
        _ => ThawDays.Value,
    };

    /// <summary>
    /// Heavy -8 C, Kamchatka -12 C. Otherwise ColdMeanC is used, and its range keeps it at or below
    /// 0.
    /// </summary>
    public float EffColdMeanC => Preset.Value switch
    {
        WinterPreset.Heavy => -8f,
        WinterPreset.Kamchatka => -12f,
        _ => ColdMeanC.Value,
    };

    /// <summary>
    /// Heavy 3 C, Kamchatka 4 C. Kamchatka's value equals ThawMeanC's default.
    /// </summary>
    public float EffThawMeanC => Preset.Value switch
    {
        WinterPreset.Heavy => 3f,
        WinterPreset.Kamchatka => 4f,
        _ => ThawMeanC.Value,
    };

    // Harder presets come in longer runs of flakes with shorter breaks.
    // Mirrored in Python: gap x 0.5-0.7, stretch x 1.2-1.4.
    public float EffGapScale => Preset.Value switch
    {
        WinterPreset.Heavy => 0.7f,
        WinterPreset.Kamchatka => 0.5f,
        _ => 1f,
    };

    /// <summary>
    /// Paired with EffGapScale. Normal and Custom return 1 for both. Kamchatka gives episodes 1.4
    /// times as long with gaps at 0.5 times, and Heavy gives 1.2 and 0.7. These scales have no user
    /// entry, so Custom cannot change them.
    /// </summary>
    public float EffEpisodeScale => Preset.Value switch
    {
        WinterPreset.Heavy => 1.2f,
        WinterPreset.Kamchatka => 1.4f,
        _ => 1f,
    };

    /// <summary>
    /// Normal and Custom share 0.5. Heavy gives 0.6 and Kamchatka 0.7, and no user entry feeds this
    /// value.
    /// </summary>
    public float EffPeakMin => Preset.Value switch
    {
        WinterPreset.Heavy => 0.6f,
        WinterPreset.Kamchatka => 0.7f,
        _ => 0.5f,
    };

    /// <summary>
    /// Metres around the camera. Low 7, Medium 10, High 14. Only the Custom fallback is limited by
    /// the 3..30 range of CustomGrainRadius.
    /// </summary>
    public float GrainRadius => Profile.Value switch
    {
        PerfProfile.Low => 7f,
        PerfProfile.Medium => 10f,
        PerfProfile.High => 14f,
        _ => CustomGrainRadius.Value,
    };

    /// <summary>
    /// Low 40, Medium 110, High 260. The Custom default of 110 matches Medium.
    /// </summary>
    public float FlakesPerSecond => Profile.Value switch
    {
        PerfProfile.Low => 40f,
        PerfProfile.Medium => 110f,
        PerfProfile.High => 260f,
        _ => CustomFlakesPerSecond.Value,
    };

    /// <summary>
    /// Low 900, Medium 2500, High 6000. The Custom default matches Medium.
    /// </summary>
    public int MaxCells => Profile.Value switch
    {
        PerfProfile.Low => 900,
        PerfProfile.Medium => 2500,
        PerfProfile.High => 6000,
        _ => CustomMaxCells.Value,
    };

    /// <summary>
    /// Low 3, Medium 8, High 16. The Custom default of 8 matches Medium.
    /// </summary>
    public int MaxRaysPerFrame => Profile.Value switch
    {
        PerfProfile.Low => 3,
        PerfProfile.Medium => 8,
        PerfProfile.High => 16,
        _ => CustomMaxRaysPerFrame.Value,
    };

    /// <summary>
    /// Smaller cells on higher profiles: Low 0.5 m, Medium 0.45 m, High 0.4 m.
    /// </summary>
    public float CellSize => Profile.Value switch
    {
        PerfProfile.Low => 0.5f,
        PerfProfile.Medium => 0.45f,
        PerfProfile.High => 0.4f,
        _ => CustomCellSize.Value,
    };

    /// <summary>
    /// Higher profiles use a smaller threshold: Low 0.02, Medium 0.01, High 0.005. A coverage
    /// change of 0.015 reaches the Medium threshold but not the Low one.
    /// </summary>
    public float ChangeEpsilon => Profile.Value switch
    {
        PerfProfile.Low => 0.02f,
        PerfProfile.Medium => 0.01f,
        PerfProfile.High => 0.005f,
        _ => CustomChangeEpsilon.Value,
    };
}
