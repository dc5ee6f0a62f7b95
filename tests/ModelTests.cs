/*
 * Tests the winter model with no engine running. Settings text is bound into WinterConfig to check
 * clamping and preset or profile choices. StandaloneWeather is advanced in steps of 0.05 days to
 * check its seeded curve. SnowModel is stepped directly with hand-made ModelSettings and weather
 * samples. Each test builds its own configs through Bind, so no settings are shared between tests.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using SotfRealisticWinter;
using Xunit;

namespace SotfRealisticWinter.Tests;

public class ModelTests
{
    /// <summary>
    /// Writes the text into a fresh temporary directory, so each call reads only its own settings;
    /// an empty string leaves every entry at its default.
    /// </summary>
    internal static WinterConfig Bind(string settings)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "winter.cfg");
        File.WriteAllText(path, settings);
        return new WinterConfig(new ConfigFile(path));
    }

    [Fact]
    public void Settings_EditedValuesAreReadClampedAndPresetsOrProfilesPickTheNumbers()
    {
        // Out-of-range edits are clamped: ColdDays 500 reads back as 60 and CustomMaterialsPerTick
        // 0 as 1, while the Custom profile keeps its own interval of 0.5.
        var custom = Bind("[1. General]\nSeed = 7\nColdDays = 500\n[2. Intensity]\nWinterPreset = custom\n" +
                          "[3. Performance]\nProfile = Custom\nCustomMaterialsPerTick = 0\nCustomUpdateInterval = 0.5\n");
        Assert.Equal(7, custom.Seed.Value);
        Assert.Equal(60f, custom.EffColdDays);
        Assert.Equal(1, custom.MaterialsPerTick);
        Assert.Equal(0.5f, custom.UpdateInterval);

        // With the Heavy preset and High profile, the preset's 8 days and depth and the profile's
        // 0.4 interval and 6000 cells are used in place of the ColdDays and CustomUpdateInterval
        // entries in the file.
        var fixedNumbers = Bind("[1. General]\nColdDays = 9\n[2. Intensity]\nWinterPreset = Heavy\n" +
                                "[3. Performance]\nProfile = High\nCustomUpdateInterval = 5\n");
        Assert.Equal(8f, fixedNumbers.EffColdDays);
        Assert.Equal(8f, fixedNumbers.EffMaxDepth);
        Assert.Equal(0.4f, fixedNumbers.UpdateInterval);
        Assert.Equal(6000, fixedNumbers.MaxCells);

        // With an empty file the preset defaults to Kamchatka, the effective maximum depth reads 0
        // and the update interval is 2 seconds.
        var defaults = Bind("");
        Assert.Equal(WinterPreset.Kamchatka, defaults.Preset.Value);
        Assert.Equal(0f, defaults.EffMaxDepth);
        Assert.Equal(2f, defaults.UpdateInterval);
    }

    /// <summary>
    /// Records one temperature per 0.05 days, so 25 days give roughly 500 samples and the last is
    /// read as the temperature at the end.
    /// </summary>
    private static float[] Temperatures(WinterConfig c, float days)
    {
        var w = new StandaloneWeather(c);
        var t = new float[(int)(days / 0.05f)];
        for (int i = 0; i < t.Length; i++) { w.Advance(0.05f); t[i] = w.Current.TempC; }
        return t;
    }

    [Fact]
    public void Weather_SameSeedSameWinter_ColdWithEarlySnowThenThaw()
    {
        // DailySwingC 0 removes the daily swing, so only the seasonal curve is checked.
        var c = Bind("[1. General]\nDailySwingC = 0\n");
        var a = new StandaloneWeather(c);
        var b = new StandaloneWeather(c);
        var other = new StandaloneWeather(Bind("[1. General]\nSeed = 8\nDailySwingC = 0\n"));
        float firstDaySnow = 0f, difference = 0f;
        // 300 steps of 0.05 days cover 15 days; two weathers from one config must match sample for
        // sample, and seed 8 must differ by more than 1 degree summed.
        for (int i = 0; i < 20 * 15; i++)
        {
            a.Advance(0.05f); b.Advance(0.05f); other.Advance(0.05f);
            Assert.Equal(a.Current, b.Current);
            difference += MathF.Abs(a.Current.TempC - other.Current.TempC);
            if (a.Days <= 1f) firstDaySnow = MathF.Max(firstDaySnow, a.Current.Snowfall);
            // Days before 12 must be below freezing and days after 13 above it with almost no
            // snowfall; the day between is left unchecked as the crossing.
            if (a.Days < 12f) Assert.True(a.Current.TempC < 0f);
            else if (a.Days > 13f) Assert.True(a.Current.TempC > 0f && a.Current.Snowfall < 0.01f);
        }
        Assert.True(firstDaySnow > 0.1f);
        Assert.True(difference > 1f);
    }

    [Fact]
    public void Weather_LoopsBackToColdOrHoldsTheThaw()
    {
        // After 25 days the looping cycle is back below zero, while LoopCycle false keeps the
        // thaw.
        var looping = Temperatures(Bind("[1. General]\nDailySwingC = 0\n"), 25f);
        var held = Temperatures(Bind("[1. General]\nDailySwingC = 0\nLoopCycle = false\n"), 25f);
        Assert.True(looping[^1] < 0f);
        Assert.True(held[^1] > 0f);
    }

    [Fact]
    public void SnowCover_BuildsToItsCaps_MeltsSublimatesAndIceFreezesAndThaws()
    {
        var s = new ModelSettings
        {
            SnowIntensity = 1f, MeltSpeed = 1f, MaxGround = 0.6f, MaxRoof = 0.3f,
            RoofAccumulation = 1f, RoofMelt = 1f, IceFreezeDays = 2f, IceThawDays = 1.5f,
        };
        var m = new SnowModel(0f, 0f);
        // Ten cold days of full snowfall fill ground, roof and ice to their caps of 0.6, 0.3 and
        // 1.
        m.Step(10f, new WeatherSample { TempC = -5f, Snowfall = 1f }, s);
        Assert.Equal((0.6f, 0.3f, 1f), (m.Ground, m.Roof, m.Ice));

        // A dry cold day takes exactly SublimationPerDay off the ground.
        m.Step(1f, new WeatherSample { TempC = -5f, Snowfall = 0f }, s);
        Assert.Equal(0.6f - SnowModel.SublimationPerDay, m.Ground, 4);

        // A step of 1.5 days at 5 C, equal to IceThawDays, clears snow and ice entirely.
        m.Step(1.5f, new WeatherSample { TempC = 5f, Snowfall = 0f }, s);
        Assert.Equal((0f, 0f, 0f), (m.Ground, m.Roof, m.Ice));

        // Roof multipliers: twice the build-up, then a tenth of the melt.
        s.MaxRoof = 1f; s.RoofAccumulation = 2f; s.RoofMelt = 0.1f;
        m.Step(0.2f, new WeatherSample { TempC = -5f, Snowfall = 1f }, s);
        Assert.True(m.Roof > 1.8f * m.Ground);
        // Ground melts to 0, while the roof, melting at a tenth of the rate, keeps more than 0.2.
        m.Step(0.2f, new WeatherSample { TempC = 5f, Snowfall = 0f }, s);
        Assert.Equal(0f, m.Ground);
        Assert.True(m.Roof > 0.2f);
    }
}
