// Stand-in for the engine's shaders, materials, meshes and drawing calls. Nothing is rendered: the values the
// plugin sends are kept so that the host part and the tests can read them, and draw calls are counted.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly List<string> Names = new();
        internal static readonly Dictionary<string, float> Globals = new();
        private readonly (string Name, ShaderPropertyType Type)[] _properties;

        /// <summary>Stand-in only: a shader loaded by the game, with its named, typed properties.</summary>
        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            _properties = properties;
        }

        /// <summary>Stand-in only: every global float that was set, by property name.</summary>
        public static IReadOnlyDictionary<string, float> GlobalFloats => Globals;

        public static int PropertyToID(string name)
        {
            int i = Names.IndexOf(name);
            if (i < 0) { Names.Add(name); i = Names.Count - 1; }
            return i + 1;
        }

        internal static string NameOf(int nameID) => Names[nameID - 1];

        public static Shader? Find(string name) => Object.Live.OfType<Shader>().FirstOrDefault(s => s.name == name);

        public static void SetGlobalFloat(int nameID, float value) => Globals[NameOf(nameID)] = value;

        public int GetPropertyCount() => _properties.Length;
        public string GetPropertyName(int propertyIndex) => _properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => _properties[propertyIndex].Type;

        internal bool Has(int nameID) => _properties.Any(p => p.Name == NameOf(nameID));
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats = new();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        /// <summary>Stand-in only: every float that was set on this material, by property name.</summary>
        public IReadOnlyDictionary<string, float> Floats => _floats;

        public bool HasProperty(int nameID) => shader != null && shader.Has(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _floats[Shader.NameOf(nameID)] = value;
        public void SetFloat(string name, float value) => _floats[name] = value;

        // Nothing is rendered here, so a colour is not kept.
        public void SetColor(string name, Color value) { }
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material? sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public static class Graphics
    {
        /// <summary>Stand-in only: instances drawn in the last frame, through DrawMeshInstanced and through DrawMesh.</summary>
        public static int InstancedLastFrame { get; internal set; }
        public static int DrawMeshLastFrame { get; internal set; }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) => DrawMeshLastFrame++;

        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material,
            Il2CppStructArray<Matrix4x4> matrices, int count) => InstancedLastFrame += count;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
