/*
 * Runs the whole plugin through Game.Start and Game.Run, which load it from a temporary root and
 * advance simulated frames, with optional key presses at given times. Results are read from
 * captured console output, Shader global floats, material float properties, Graphics draw counters
 * and the probe file under the root. Host.Reset clears the static engine state before each start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The engine's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SotfRealisticWinter.Tests;

/// <summary>Through the start as the example joins it: Plugin.Load, then the stand-in's frames.</summary>
public class PluginTests
{
    /// <summary>
    /// Names the ground and roof properties; tests that need values written somewhere append it to
    /// their settings.
    /// </summary>
    private const string Targets = "[4. Targets]\nGroundProperty = _SnowGroundAmount\nRoofProperty = _SnowRoofAmount\n";
    /// <summary>
    /// Console output is redirected here by Start and kept for the test's lifetime, so assertions
    /// also see text logged by an earlier Start in the same test.
    /// </summary>
    private readonly StringWriter _log = new();
    private string _root = "";

    /// <summary>
    /// Called first in each test: resets the host and writes the config as config/&lt;Guid&gt;.cfg
    /// under a new root. Output is redirected before Game.Start so load messages are captured.
    /// </summary>
    private void Start(string settings)
    {
        Host.Reset();
        _root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(_root, "config"));
        File.WriteAllText(Path.Combine(_root, "config", Plugin.Guid + ".cfg"), settings);
        System.Console.SetOut(_log);
        Game.Start(_root);
    }

    /// <summary>
    /// Gathers every float whose key starts with "_Snow" across all materials, in enumeration
    /// order.
    /// </summary>
    private static List<float> MaterialSnowValues()
    {
        var all = Resources.FindObjectsOfTypeAll<Material>();
        var values = new List<float>();
        for (int i = 0; i < all.Length; i++)
            values.AddRange(all[i].Floats.Where(f => f.Key.StartsWith("_Snow")).Select(f => f.Value));
        return values;
    }

    [Fact]
    public void Load_DisabledAddsNothing_EnabledTicksAndWarnsOfEmptyTargets()
    {
        Start("[1. General]\nEnabled = false\n");
        Game.Run(3f);
        Assert.Contains("Disabled in config", _log.ToString());
        Assert.Equal(0, Resources.FindObjectsOfTypeAll<WinterRunner>().Length);

        // The second Start resets the host, so exactly one runner exists, and the missing targets
        // are reported for the TitleScreen scene.
        Start("");
        Game.Run(3f);
        Assert.Equal(1, Resources.FindObjectsOfTypeAll<WinterRunner>().Length);
        Assert.Contains("nothing is drawn yet", _log.ToString());
        Assert.Contains("Grains: active scene 'TitleScreen'", _log.ToString());
    }

    [Fact]
    public void Globals_TheEasedCoverArrives_NoneForAnEmptyName()
    {
        // SmoothingSeconds 0 lets the eased value reach the start cover within 3 seconds; with no
        // roof name given only the ground global is written.
        Start("[2. Intensity]\nStartGroundCover = 0.5\n[3. Performance]\nSmoothingSeconds = 0\n" +
              "[4. Targets]\nGroundProperty = _SnowGroundAmount\n");
        Game.Run(3f);
        Assert.Equal(0.5f, Shader.GlobalFloats["_SnowGroundAmount"], 3);
        Assert.Single(Shader.GlobalFloats);
    }

    [Fact]
    public void Materials_AfterTheSceneChangeRescan_WrittenMaterialsPerTickAtATime()
    {
        Start("[2. Intensity]\nStartGroundCover = 0.5\nStartRoofCover = 0.25\n[3. Performance]\nProfile = Custom\n" +
              "CustomMaterialsPerTick = 1\nSmoothingSeconds = 0\n" + Targets + "ApplyMaterials = true\n");
        // Steps frame by frame, at most 900 times, until the rescan is logged.
        for (int i = 0; i < 900 && !_log.ToString().Contains("Material scan"); i++) Game.Run(Game.Step);
        Assert.Contains("Material scan: 2 of 3 materials have the target properties.", _log.ToString());
        // With one material per tick only the first match has been written so far.
        Assert.Equal(new[] { 0.5f }, MaterialSnowValues());
        // A further 1.1 seconds lets the next tick write the second material's roof value.
        Game.Run(1.1f);
        Assert.Equal(new[] { 0.5f, 0.25f }, MaterialSnowValues());
    }

    [Fact]
    public void Probe_AutoRunAndHotkeyWriteTheFile_CutAtMaxLines()
    {
        // The probe runs itself at 6 seconds, so 7 seconds of frames produce the file.
        Start("[5. Probe]\nAutoRunDelaySeconds = 6\n");
        Game.Run(7f);
        Assert.Contains("Probe written", _log.ToString());
        Assert.Contains("prop: _SnowGroundAmount (Float)", File.ReadAllText(Path.Combine(_root, "SotfRealisticWinter_probe.txt")));

        // F8 at 1 second runs the probe; the keyword e matches enough lines to reach MaxLines 100
        // plus one closing marker line.
        Start("[5. Probe]\nKeywords = e\nMaxLines = 100\n");
        Game.Run(3f, (KeyCode.F8, 1f));
        string[] lines = File.ReadAllLines(Path.Combine(_root, "SotfRealisticWinter_probe.txt"));
        Assert.Equal(101, lines.Length);
        Assert.Equal("... (cut: MaxLines reached)", lines[^1]);
    }

    [Fact]
    public void Grains_TestSnowfallIsDrawn_ClearKeyEmpties_TitleScenePauses()
    {
        Start("");
        // F9 at 1 second turns test snowfall on, but the title scene keeps grains paused, so
        // nothing is drawn.
        Game.Run(4f, (KeyCode.F9, 1f));
        Assert.Contains("'TitleScreen' -> grains paused", _log.ToString());
        Assert.Equal(0, Graphics.InstancedLastFrame);

        Game.Run(31f);
        Assert.True(Graphics.InstancedLastFrame > 100);

        // F9 at 35.5 turns test snowfall off, and F10 at 35.6 clears the grains already down,
        // leaving nothing to draw.
        Game.Run(1f, (KeyCode.F9, 35.5f), (KeyCode.F10, 35.6f));
        Assert.Contains("test snowfall OFF", _log.ToString());
        Assert.Equal(0, Graphics.InstancedLastFrame);
    }

    [Fact]
    public void Grains_NoneOnIgnoredNamesMovingObjectsOrSteepSurfaces()
    {
        Start("[6. Grains]\nMaxSlopeDeg = 5\n");
        // After 5.1 seconds every collider is destroyed and F9 pressed, so each new surface is the
        // only place flakes can land.
        Game.Run(5.1f);
        var world = Resources.FindObjectsOfTypeAll<Collider>();
        for (int i = 0; i < world.Length; i++) Object.Destroy(world[i].gameObject);
        Game.Run(1f, (KeyCode.F9, Time.time));
        // Only Field may collect grains: Animal_Herd is ignored by name, Crate moves with a
        // Rigidbody and Rock is too steep for MaxSlopeDeg 5.
        foreach (string name in new[] { "Animal_Herd", "Crate", "Rock", "Field" })
        {
            var surface = new GameObject(name);
            if (name == "Rock")
            {
                // Every point of it under the flakes' disc is steeper than 5 degrees.
                surface.transform.position = new Vector3(20f, -28f, 0f);
                surface.AddComponent<SphereCollider>().radius = 30f;
            }
            else surface.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            if (name == "Crate") surface.AddComponent<Rigidbody>();
            Game.Run(3f);
            Assert.Equal(name == "Field", Graphics.InstancedLastFrame > 0);
            // Removed before the next surface so each count reflects a single surface.
            Object.Destroy(surface);
        }
    }

    [Fact]
    public void Grains_OpenWaterMeltsFlakesUntilItsIceIsThick()
    {
        // A one-minute virtual day makes 100 seconds span over a day and a half, with a stats line
        // every 10 seconds.
        Start("[1. General]\nVirtualDayMinutes = 1\n[6. Grains]\nStatsEverySeconds = 10\n");
        Game.Run(100f);
        // From each stats line, takes the water-melted count and the second of the four
        // slash-separated counts as the water count.
        var windows = Regex.Matches(_log.ToString(), @"water-melted=(\d+) .*=\d+/(\d+)/\d+/\d+")
            .Select(m => (Melted: int.Parse(m.Groups[1].Value), Water: int.Parse(m.Groups[2].Value))).ToList();
        // The first window with flakes on water but none melted marks thick ice; it must come
        // after the first window, and no later window may melt any.
        int frozen = windows.FindIndex(w => w.Water > 0 && w.Melted == 0);
        Assert.True(windows[0].Melted > 0 && frozen > 0);
        Assert.All(windows.Skip(frozen), w => Assert.Equal(0, w.Melted));
    }

    [Fact]
    public void Drawing_WithoutInstancingByDrawMesh_UnknownShaderTurnsGrainsOffButGlobalsGo()
    {
        // With instancing off, grains are drawn through DrawMesh only.
        Start("[6. Grains]\nUseInstancing = false\nDebugForceSnow = true\n");
        Game.Run(7f);
        Assert.True(Graphics.DrawMeshLastFrame > 0);
        Assert.Equal(0, Graphics.InstancedLastFrame);

        // An unknown shader logs an error and stops all grain drawing, yet the ground global is
        // still set.
        Start("[6. Grains]\nShader = No/Such\nDebugForceSnow = true\n" + Targets);
        Game.Run(7f);
        Assert.Contains("[Error : Sons Realistic Winter] Grains: no usable shader found", _log.ToString());
        Assert.Equal(0, Graphics.DrawMeshLastFrame + Graphics.InstancedLastFrame);
        Assert.True(Shader.GlobalFloats.ContainsKey("_SnowGroundAmount"));
    }
}
