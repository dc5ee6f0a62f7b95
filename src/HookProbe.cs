/*
 * Writes a one-off text report of loaded types and shaders whose names match configured keywords.
 * Run prepares the keywords, opens the report file and passes a line-capped writer first to
 * DumpTypes and then to DumpShaders. DumpTypes walks assemblies outside the skipped prefixes and
 * lists matching types with their matching public members. DumpShaders lists shaders that match by
 * name or property, then counts materials per matching shader name. Failures are logged rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace SotfRealisticWinter;

/// <summary>
/// One-shot probe for Sons of the Forest (Unity 2022, Il2Cpp via BepInEx 6).
/// Goal: find out how the GAME draws weather (snow), so the mod can hook it
/// instead of inventing its own effect.
/// Dumps every type, public member and shader whose name contains one of the
/// configured keywords, plus how many materials use each matching shader.
/// </summary>
public static class HookProbe
{
    // names we never want to print, to keep the dump readable
    private static readonly string[] SkipAssemblyPrefixes = new[]
    {
        "System", "mscorlib", "netstandard", "Microsoft",
        "Mono.", "BepInEx", "0Harmony", "HarmonyX", "Il2CppInterop", "Il2Cpp",
        "MonoMod", "Newtonsoft", "UnityEngine", "SotfRealisticWinter"
    };

    public static void Run(WinterConfig c)
    {
        string path = Path.Combine(Paths.BepInExRootPath, "SotfRealisticWinter_probe.txt");
        // Commas and semicolons both separate keywords. An entry of only spaces survives the split
        // but becomes empty after Trim, and ContainsAny ignores empty keywords, so "snow, ;ice"
        // matches on snow and ice only.
        string[] kw = c.ProbeKeywords.Value
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        // Keywords are lowercased here and names are lowercased in ContainsAny, so every match
        // ignores case.
        for (int i = 0; i < kw.Length; i++) kw[i] = kw[i].Trim().ToLowerInvariant();
        int max = c.ProbeMaxLines.Value;

        try
        {
            using var w = new StreamWriter(path, false);
            int lines = 0;
            // Every call counts, even past the cap. With max 3, the first three lines are written,
            // the fourth call writes the cut marker once, and later calls write nothing.
            void L(string s)
            {
                if (lines < max) { w.WriteLine(s); }
                else if (lines == max) { w.WriteLine("... (cut: MaxLines reached)"); }
                lines++;
            }

            L("# SotfRealisticWinter probe  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            L("unity=" + Application.unityVersion + "  game=" + Application.version
              + "  scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            L("keywords=" + string.Join(",", kw));
            L("");

            DumpTypes(L, kw);
            DumpShaders(L, kw);

            w.Flush();
            // The reported count leaves out the cut marker, because lines keeps growing past max.
            Plugin.Logger.LogInfo($"Probe written: {path} ({Math.Min(lines, max)} lines)");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError("Probe failed: " + ex);
        }
    }

    // ---------------------------------------------------------------- types

    private static void DumpTypes(Action<string> L, string[] kw)
    {
        L("## TYPES (name contains a keyword)");
        int shown = 0;

        var asms = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var asm in asms)
        {
            string an = asm.GetName().Name;
            // Prefixes are compared ordinally and case-sensitively, so "System" also drops
            // assemblies such as System.Core.
            if (StartsWithAny(an, SkipAssemblyPrefixes)) continue;

            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { types = rtle.Types; }
            catch (Exception) { continue; }
            if (types == null) continue;

            foreach (var t in types)
            {
                if (t == null) continue;
                string tn;
                // FullName can be null, for example for generic type parameters, so the short name
                // is used instead. A type whose name lookup throws is skipped.
                try { tn = t.FullName ?? t.Name; } catch (Exception) { continue; }

                bool typeMatch = ContainsAny(tn, kw);
                if (typeMatch)
                {
                    shown++;
                    L($"[{an}] {tn}");
                    DumpMembers(L, t, kw);
                }
            }
        }
        L($"types listed: {shown}");
        L("");
    }

    private static void DumpMembers(Action<string> L, Type t, string[] kw)
    {
        try
        {
            // DeclaredOnly keeps inherited members out, so each type lists only what it defines
            // itself.
            var flags = BindingFlags.Public |
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

            var interesting = new List<string>();
            int total = 0;
            foreach (var m in t.GetMembers(flags))
            {
                if (m.MemberType == MemberTypes.Constructor) continue;
                total++;
                // At most 20 matching names are kept, but total still counts every non-constructor
                // member. Each name is prefixed with the first letter of its member kind, for
                // example P:SnowAmount for a property.
                if (ContainsAny(m.Name, kw) && interesting.Count < 20)
                    interesting.Add($"{m.MemberType.ToString()[0]}:{m.Name}");
            }

            if (interesting.Count > 0)
                L("    matching members: " + string.Join(", ", interesting) + $"  (of {total})");
        }
        catch (Exception) { /* Il2Cpp reflection sometimes throws; skip */ }
    }

    // --------------------------------------------------------------- shaders

    private static void DumpShaders(Action<string> L, string[] kw)
    {
        L("## SHADERS (name or a property contains a keyword)");
        var seen = new HashSet<string>();

        var loaded = Resources.FindObjectsOfTypeAll<Shader>();

        int shown = 0;
        for (int i = 0; i < loaded.Length; i++)
        {
            var sh = loaded[i];
            if (sh == null) continue;
            string sn = sh.name;
            // Shaders sharing a name are listed once, and the closing total counts distinct names,
            // not shader objects.
            if (!seen.Add(sn)) continue;

            bool nameMatch = ContainsAny(sn, kw);
            var propHits = new List<string>();
            try
            {
                int pc = sh.GetPropertyCount();
                for (int p = 0; p < pc; p++)
                {
                    string pn = sh.GetPropertyName(p);
                    if (ContainsAny(pn, kw)) propHits.Add($"{pn} ({sh.GetPropertyType(p)})");
                }
            }
            catch (Exception) { /* ignore */ }

            if (!nameMatch && propHits.Count == 0) continue;

            shown++;
            // Shaders matched only by a property get an indented name instead of the [name] tag.
            L((nameMatch ? "[name] " : "       ") + sn);
            foreach (var h in propHits) L($"      prop: {h}");
        }
        L($"shaders listed: {shown} of {seen.Count}");
        L("");

        // how many materials use each matching shader - useful to gauge cost
        L("## MATERIALS per matching shader (count)");
        var counts = new Dictionary<string, int>();
        var mats = Resources.FindObjectsOfTypeAll<Material>();

        for (int i = 0; i < mats.Length; i++)
        {
            var m = mats[i];
            if (m == null || m.shader == null) continue;
            string sn = m.shader.name;
            // Only the shader name is tested here, so shaders listed above only because of a
            // property are not counted.
            if (!ContainsAny(sn, kw)) continue;
            // Two materials using the same matching shader give 1 and then 2 for its name.
            counts[sn] = counts.TryGetValue(sn, out int cnt) ? cnt + 1 : 1;
        }
        foreach (var kv in counts) L($"{kv.Value} x {kv.Key}");
    }

    // ----------------------------------------------------------------- util

    private static bool ContainsAny(string s, string[] kw)
    {
        if (string.IsNullOrEmpty(s)) return false;
        string l = s.ToLowerInvariant();
        for (int i = 0; i < kw.Length; i++)
            if (kw[i].Length > 0 && l.Contains(kw[i])) return true;
        return false;
    }

    private static bool StartsWithAny(string s, string[] prefixes)
    {
        for (int i = 0; i < prefixes.Length; i++)
            if (s.StartsWith(prefixes[i], StringComparison.Ordinal)) return true;
        return false;
    }
}
