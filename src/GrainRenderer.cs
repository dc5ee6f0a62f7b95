/*
 * Draws many snow grains from per-grain matrices. Init must run first: it builds the mesh, picks a
 * shader that exists, makes the material and, when the config asks for instancing, finds a
 * DrawMeshInstanced overload by reflection and prepares a reusable argument array. Callers then
 * fill slots with Set and render the first count slots with Draw. Matrices live in fixed 1000-slot
 * interop arrays kept between calls, so a slot holds its last matrix until it is overwritten. If
 * an instanced call throws, drawing drops to per-grain DrawMesh and stays there unless Init finds
 * the overload again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SotfRealisticWinter
{
    /// <summary>
    /// Snow-grain renderer. Grains are drawn with Graphics.DrawMeshInstanced in
    /// batches of up to BatchSize matrices per call instead of one draw per grain.
    /// Which Graphics overload and which shader this build has is not fixed, so:
    ///   * shaders are probed in priority order and the chosen one is logged,
    ///   * the instanced overload is probed too, with a DrawMesh fallback so the
    ///     mod degrades to slower-but-visible instead of invisible.
    /// </summary>
    internal sealed class GrainRenderer
    {
        private Mesh _mesh;
        private Material _mat;
        private MethodInfo _draw;          // DrawMeshInstanced overload, or null
        private object[] _args;            // reused cached-invoke argument array
        /// <summary>
        /// Set creates batches on demand and nothing removes them, so capacity only grows.
        /// </summary>
        private readonly List<Il2CppStructArray<Matrix4x4>> _batches = new List<Il2CppStructArray<Matrix4x4>>();
        private const int BatchSize = 1000;

        /// <summary>
        /// A failed Init can leave the mesh set but the material null, which still reads as not
        /// ready and makes Draw a no-op.
        /// </summary>
        public bool Ready => _mesh != null && _mat != null;
        /// <summary>
        /// Init replaces this with the shader name and draw mode, such as "shader=Standard,
        /// mode=DrawMesh".
        /// </summary>
        public string Description = "not initialised";

        // Shader candidates tried in order. "Auto" means this list; anything else
        // from the config is tried first.
        private static readonly string[] AutoShaders = new[]
        {
            "HDRP/Lit",
            "Universal Render Pipeline/Lit",
            "Standard",
            "HDRP/Unlit",
            "Universal Render Pipeline/Unlit",
            "Unlit/Color",
            "Sprites/Default"
        };

        public bool Init(WinterConfig c)
        {
            // Any exception during setup is logged with its full text and turns into a false
            // result instead of propagating.
            try
            {
                _mesh = MakeDiscMesh();
                if (_mesh == null) { Plugin.Logger.LogError("Grains: could not get a disc mesh."); return false; }

                var shader = PickShader(c.GrainShader.Value);
                if (shader == null)
                {
                    Plugin.Logger.LogError("Grains: no usable shader found (tried '" + c.GrainShader.Value +
                        "'). Set 6. Grains / Shader to a shader name from the probe file.");
                    return false;
                }
                // Only reached with a non-null shader, so the material always has a real shader
                // behind it.
                _mat = new Material(shader);
                ApplyColor(_mat, c.GrainColor.Value);
                // Matte, non-metallic surface so powdery snow reads as snow and not
                // as a glossy ball.
                if (_mat.HasProperty("_Smoothness")) _mat.SetFloat("_Smoothness", 0.15f);
                if (_mat.HasProperty("_Metallic")) _mat.SetFloat("_Metallic", 0f);

                // With instancing off, _draw is never set here and Draw goes straight to DrawMesh.
                bool wantInstancing = c.UseInstancing.Value;
                if (wantInstancing)
                {
                    _mat.enableInstancing = true;
                    _draw = FindInstancedDraw();
                    if (_draw != null)
                    {
                        var ps = _draw.GetParameters();
                        _args = new object[ps.Length];
                        // Slots 0 to 2 are fixed below and slots 3 and 4 change per batch in Draw;
                        // any further parameters get a zeroed value for structs or null for other
                        // types.
                        for (int i = 5; i < ps.Length; i++)
                            _args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                        _args[0] = _mesh;
                        // Submesh index 0.
                        _args[1] = 0;
                        _args[2] = _mat;
                    }
                }

                Description = "shader=" + shader.name +
                    ", mode=" + (_draw != null ? "instanced (" + _draw.GetParameters().Length + " args)" : "DrawMesh");
                Plugin.Logger.LogInfo("Grains renderer ready: " + Description);
                if (wantInstancing && _draw == null)
                    Plugin.Logger.LogWarning("Grains: DrawMeshInstanced overload not found in the interop, using slower DrawMesh.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Grains renderer init failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Maps a flat grain index to batch and slot: i=2500 lands in batch 2, slot 500, after
        /// batches 0 to 2 are allocated if missing.
        /// </summary>
        public void Set(int i, Matrix4x4 m)
        {
            int b = i / BatchSize;
            while (_batches.Count <= b) _batches.Add(new Il2CppStructArray<Matrix4x4>(BatchSize));
            _batches[b][i % BatchSize] = m;
        }

        public void Draw(int count)
        {
            if (!Ready || count <= 0) return;
            // Ceiling division: count=2500 gives n=3, and the last batch draws c = 2500 - 2000 =
            // 500 matrices.
            int n = (count + BatchSize - 1) / BatchSize;
            // The Count check stops before any batch that Set never created, even when count asks
            // for more.
            for (int b = 0; b < n && b < _batches.Count; b++)
            {
                int c = Math.Min(BatchSize, count - b * BatchSize);
                bool sent = false;
                if (_draw != null)
                {
                    try
                    {
                        // Only these two slots change per batch; the rest of the array was
                        // prepared in Init.
                        _args[3] = _batches[b];
                        _args[4] = c;
                        _draw.Invoke(null, _args);
                        sent = true;
                    }
                    catch (Exception e)
                    {
                        Plugin.Logger.LogWarning("Grains: instanced draw failed, switching to DrawMesh: " +
                            (e.InnerException != null ? e.InnerException.Message : e.Message));
                        // Clearing _draw leaves sent false, so this batch and every later one go
                        // through DrawMesh.
                        _draw = null;
                    }
                }
                if (sent) continue;
                // One draw call per grain, reading the same stored matrices.
                for (int i = 0; i < c; i++)
                    Graphics.DrawMesh(_mesh, _batches[b][i], _mat, 0);
            }
        }

        // ---------------- internals ----------------

        // Primitive sphere mesh, taken from a temporary primitive object.
        private static Mesh MakeDiscMesh()
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh m = null;
            // The temporary primitive is destroyed even if reading its filter throws; only the
            // mesh reference is kept.
            try
            {
                var mf = p.GetComponent<MeshFilter>();
                if (mf != null) m = mf.sharedMesh;
            }
            finally { UnityEngine.Object.Destroy(p); }
            return m;
        }

        // Pick a shader that actually EXISTS in this build. Shader.Find is tried
        // first, then the loaded shaders from Resources.FindObjectsOfTypeAll.
        private static Shader PickShader(string requested)
        {
            // "Auto" (any case) or a blank value selects the built-in list; any other value is
            // trimmed and tried on its own.
            string[] candidates = string.Equals(requested, "Auto", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(requested)
                ? AutoShaders
                : new[] { requested.Trim() };

            foreach (var name in candidates)
            {
                var s = Shader.Find(name);
                if (s != null) return s;
            }
            // Catches shaders that Shader.Find does not return; names must match exactly and
            // candidate order still sets priority.
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (var name in candidates)
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && all[i].name == name) return all[i];
            return null;
        }

        // Prefer the lowest-arity DrawMeshInstanced overload starting with:
        //   (Mesh, Int32, Material, Il2CppStructArray<Matrix4x4>, Int32, ...)
        private static MethodInfo FindInstancedDraw()
        {
            MethodInfo best = null;
            foreach (var m in typeof(Graphics).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "DrawMeshInstanced") continue;
                var ps = m.GetParameters();
                // Fewer than five parameters cannot take mesh, submesh, material, matrices and
                // count.
                if (ps.Length < 5) continue;
                if (ps[0].ParameterType != typeof(Mesh) || ps[1].ParameterType != typeof(int) ||
                    ps[2].ParameterType != typeof(Material) ||
                    ps[3].ParameterType != typeof(Il2CppStructArray<Matrix4x4>) ||
                    ps[4].ParameterType != typeof(int)) continue;
                // Strict less-than keeps the first overload seen when two have the same arity.
                if (best == null || ps.Length < best.GetParameters().Length) best = m;
            }
            return best;
        }

        private static void ApplyColor(Material m, string rgb)
        {
            // Near-white default used when the config string cannot supply all three components.
            float r = 0.95f, g = 0.97f, b = 1f;
            // A parse that fails after earlier components succeed keeps those values: "0.5,x,1"
            // gives r=0.5 with g and b at their defaults; a null string throws inside the try and
            // keeps all three defaults.
            try
            {
                var parts = rgb.Split(',');
                // Fewer than three parts keeps the defaults; parts beyond the third are ignored.
                if (parts.Length >= 3)
                {
                    // Invariant culture makes "0.9" parse the same on every system locale.
                    r = float.Parse(parts[0].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    g = float.Parse(parts[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    b = float.Parse(parts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (Exception) { /* keep default */ }

            var col = new Color(r, g, b, 1f);
            // common color property names across the candidate shaders
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
            // Each property is set only if the chosen shader has it, so a shader with several of
            // them gets the color in each.
            if (m.HasProperty("_Color")) m.SetColor("_Color", col);
            if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", col);
        }
    }
}
