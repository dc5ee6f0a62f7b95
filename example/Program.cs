// The start: does the loader's part (the BepInEx root, the plugin, Load) and the game's part (a title scene, then a
// small world with the game's shaders, and the frame loop) over the stand-ins in stubs/, then prints what arrived.
// Usage: dotnet run --project example -- [--root DIR] [--seconds N] [--press KEY@SECOND ...]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using SotfRealisticWinter;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

string root = "BepInEx";
float seconds = 120f;
var presses = new List<(KeyCode, float)>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--root") root = args[i + 1];
    else if (args[i] == "--seconds") seconds = float.Parse(args[i + 1], CultureInfo.InvariantCulture);
    else if (args[i] == "--press")
    {
        string[] p = args[i + 1].Split('@');
        presses.Add((Enum.Parse<KeyCode>(p[0], true), float.Parse(p[1], CultureInfo.InvariantCulture)));
    }
    else throw new ArgumentException("unknown option " + args[i]);
}

Game.Start(root);
Game.Run(seconds, presses.ToArray());
foreach (var g in Shader.GlobalFloats) Console.WriteLine($"global {g.Key} = {g.Value:0.0000}");
var materials = Resources.FindObjectsOfTypeAll<Material>();
for (int i = 0; i < materials.Length; i++)
    foreach (var f in materials[i].Floats) Console.WriteLine($"material {materials[i].name} [{materials[i].shader.name}]: {f.Key} = {f.Value:0.0000}");
Console.WriteLine($"grain instances drawn in the last frame: {Graphics.InstancedLastFrame} instanced, " +
                  $"{Graphics.DrawMeshLastFrame} with DrawMesh");

public static class Game
{
    public const float Step = 1f / 30f;
    public const float WorldAt = 5f;
    private static Shader _terrain = null!, _building = null!;

    /// <summary>The game's title scene (a camera over a backdrop) and loaded shaders; then the loader's part: the root, the plugin made and loaded.</summary>
    public static void Start(string root)
    {
        Paths.BepInExRootPath = Path.GetFullPath(root);
        SceneManager.LoadScene("TitleScreen");
        Place<Camera>("Main Camera", new Vector3(0f, 1.7f, 0f));
        Box("TitleBackdrop", new Vector3(0f, -0.5f, 0f), new Vector3(50f, 1f, 50f));
        new Shader("HDRP/Lit", ("_BaseColor", ShaderPropertyType.Color), ("_Smoothness", ShaderPropertyType.Range),
            ("_Metallic", ShaderPropertyType.Range));
        _terrain = new Shader("Game/Terrain", ("_BaseColor", ShaderPropertyType.Color), ("_SnowGroundAmount", ShaderPropertyType.Float));
        _building = new Shader("Game/Building", ("_BaseColor", ShaderPropertyType.Color), ("_SnowRoofAmount", ShaderPropertyType.Float));
        new Plugin().Load();
    }

    /// <summary>The game's part: frames of Step seconds; the world scene loads at WorldAt; a key is down in the frame of its second.</summary>
    public static void Run(float seconds, params (KeyCode Key, float At)[] presses)
    {
        for (int n = (int)MathF.Round(seconds / Step); n > 0; n--)
        {
            if (Time.time >= WorldAt && SceneManager.GetActiveScene().name != "World") LoadWorld();
            float t = Time.time;
            Host.Step(Step, presses.Where(p => p.At >= t && p.At < t + Step).Select(p => p.Key).ToArray());
        }
    }

    /// <summary>A camera 1.7 m above flat ground, a wall, a rock, a pond, a log and an animal a few metres away.</summary>
    private static void LoadWorld()
    {
        SceneManager.LoadScene("World");
        Place<Camera>("Main Camera", new Vector3(0f, 1.7f, 0f));
        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f)).gameObject.AddComponent<MeshRenderer>()
            .sharedMaterial = new Material(_terrain) { name = "TerrainGround" };
        Box("Wall", new Vector3(3f, 1.5f, 0f), new Vector3(0.3f, 3f, 4f)).gameObject.AddComponent<MeshRenderer>()
            .sharedMaterial = new Material(_building) { name = "BuildingWall" };
        Place<SphereCollider>("Rock", new Vector3(-3f, 0f, 2f)).radius = 1f;
        var pond = Box("Pond", new Vector3(0f, -0.45f, -4f), new Vector3(4f, 1f, 3f));
        pond.isTrigger = true;
        pond.gameObject.layer = LayerMask.NameToLayer("Water");
        Box("Log", new Vector3(2f, 0.2f, 3f), new Vector3(2f, 0.4f, 0.4f)).gameObject.AddComponent<Rigidbody>();
        Box("Animal_Deer", new Vector3(-2f, 0.6f, -1.5f), new Vector3(1.2f, 1.2f, 0.5f));
    }

    private static BoxCollider Box(string name, Vector3 position, Vector3 size)
    {
        var box = Place<BoxCollider>(name, position);
        box.size = size;
        return box;
    }

    private static T Place<T>(string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }
}
