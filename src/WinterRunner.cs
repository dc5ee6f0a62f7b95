using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SotfRealisticWinter;

/// <summary>
/// A MonoBehaviour that does the real work.
///   Update() -> fast tick: handles the probe, drives the grains, eases the
///               shown covers toward the model and sends the two global shader
///               values whenever they changed by more than half ChangeEpsilon.
///   every UpdateInterval seconds -> SIMULATION tick: advances the weather,
///             runs the model, which decides the new target covers, checks for
///             scene changes and rewrites a slice of materials. Optionally it
///             forces the globals to be resent, because a loading screen can
///             reset them.
///   MaterialsPerTick per simulation tick -> slice of material rewriting,
///             spreads the cost over many ticks instead of one spike.
/// </summary>
public sealed class WinterRunner : MonoBehaviour
{
    // ------------------------------------------------------------ lifecycle

    public WinterRunner(IntPtr ptr) : base(ptr) { }

    private WinterConfig _c = null!;
    private IWeatherSource _weather = null!;
    private SnowModel _model = null!;
    private bool _init, _failed;

    private float _acc;                     // seconds accumulated for the simulation tick
    private float _shownGround, _shownRoof; // eased output values sent to the GPU

    // shader property ids, resolved lazily from config strings
    private int _groundId, _roofId;

    // material rewrite queue
    private readonly List<Material> _mats = new();
    /// <summary>
    /// Kept index-aligned with _mats: entry i holds the flags for material i, so both lists are
    /// always cleared and filled together.
    /// </summary>
    private readonly List<byte> _matFlags = new();   // bit0 = has ground prop, bit1 = has roof prop
    private int _cursor;
    private bool _matDirty;

    // scene tracking
    private int _sceneHandle = int.MinValue;
    /// <summary>
    /// A negative value means no rescan is scheduled.
    /// </summary>
    private float _rescanAt = -1f;

    private KeyCode _probeKey;
    private bool _inputBroken;
    private bool _autoProbeDone;
    private float _startTime;
    private float _nextProbeAt;

    // SnowGrains
    private GrainSystem? _grains;

    private void EnsureInit()
    {
        if (_init) return;
        _init = true;
        _c = Plugin.Cfg;
        _weather = new StandaloneWeather(_c);
        _model = new SnowModel(_c.StartGroundCover.Value, _c.StartRoofCover.Value);
        _shownGround = _model.Ground;
        _shownRoof = _model.Roof;
        _startTime = Time.time;
        // An unparsable or empty hotkey name leaves the hotkey off; the auto-run delay still
        // works.
        if (!Enum.TryParse(_c.ProbeHotkey.Value, true, out _probeKey)) _probeKey = KeyCode.None;
        if (_c.GrainsEnabled.Value) _grains = new GrainSystem(_c);
    }

    private void Update()
    {
        if (_failed) return;
        try { Tick(); }
        catch (Exception ex)
        {
            // Once set, Update does nothing until the game restarts; this stops one error from
            // repeating every frame.
            _failed = true;   // never spam the log every frame
            Plugin.Logger.LogError("WinterRunner stopped after an error (mod disabled until restart): " + ex);
        }
    }

    // --------------------------------------------------------------- tick

    private void Tick()
    {
        EnsureInit();
        // Capped at 0.25 s so a hitch or loading stall cannot jump the weather or easing forward
        // in one frame.
        float dt = Mathf.Min(Time.deltaTime, 0.25f);

        if (_c.ProbeEnabled.Value) HandleProbe();
        if (_grains != null)
        {
            try { _grains.Frame(dt, _weather.Current, _model.Ice); }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Grains stopped after an error (the rest of the mod keeps running): " + ex);
                _grains = null;
            }
        }

        _acc += dt;
        if (_acc >= _c.UpdateInterval)
        {
            // The whole accumulated time is passed, not UpdateInterval, so no simulated time is
            // lost when a frame overshoots.
            SimulationTick(_acc);
            _acc = 0f;
        }

        EaseAndApplyGlobals(dt);
    }

    private void SimulationTick(float realSeconds)
    {
        // At least one second per virtual day, so a zero or negative VirtualDayMinutes never
        // divides by zero.
        float dayS = Mathf.Max(1f, _c.VirtualDayMinutes.Value * 60f);
        float dtDays = realSeconds / dayS;

        _weather.Advance(dtDays);
        _model.Step(dtDays, _weather.Current, BuildSettings());

        // Must run before MaterialSlice so the property ids it uses match the current names.
        RefreshTargetNames();
        CheckScene();

        if (_c.ApplyGlobals.Value && _c.ReapplyGlobalsEveryTick.Value)
        {
            // force the next ApplyGlobals call to resend, so a cached value cannot
            // hide a reset done by the game (loading screen, weather reset)
            _sentGroundGlobal = -1f;
            _sentRoofGlobal = -1f;
        }
        if (_c.ApplyMaterials.Value) MaterialSlice();
    }

    private ModelSettings BuildSettings()
    {
        return new ModelSettings
        {
            SnowIntensity = _c.SnowIntensity.Value,
            MeltSpeed = _c.MeltSpeed.Value,
            MaxGround = _c.MaxGroundCover.Value,
            MaxRoof = _c.MaxRoofCover.Value,
            RoofAccumulation = _c.RoofAccumulation.Value,
            RoofMelt = _c.RoofMelt.Value,
            IceFreezeDays = _c.WaterFreezeDays.Value,
            IceThawDays = _c.WaterThawDays.Value,
        };
    }

    private void RefreshTargetNames()
    {
        string g = (_c.GroundProperty.Value ?? "").Trim();
        string r = (_c.RoofProperty.Value ?? "").Trim();
        if (g != _groundName)
        {
            _groundName = g;
            // Id 0 stands for no target; the name checks in EaseAndApplyGlobals and
            // RescanMaterials keep it from being used.
            _groundId = g.Length > 0 ? Shader.PropertyToID(g) : 0;
            _sentGroundGlobal = -1f;
            // Renaming a target schedules a rescan at once, since the cached material list matched
            // the old properties.
            _rescanAt = Time.time;
        }
        if (r != _roofName)
        {
            _roofName = r;
            _roofId = r.Length > 0 ? Shader.PropertyToID(r) : 0;
            _sentRoofGlobal = -1f;
            _rescanAt = Time.time;
        }
    }

    // ------------------------------------------------- ease + apply outputs

    private float _sentGroundGlobal = -1f, _sentRoofGlobal = -1f;
    private float _matGround = -1f, _matRoof = -1f;
    private string _groundName = "", _roofName = "";

    private void EaseAndApplyGlobals(float dt)
    {
        // exponential ease between the model target and what is shown, so the
        // world never snaps from bare to white
        float s = _c.SmoothingSeconds.Value;
        // Frame-rate independent easing: with s = 2 and dt = 0.02, k is about 0.00995 of the
        // remaining gap per frame.
        float k = s <= 0.01f ? 1f : 1f - Mathf.Exp(-dt / s);
        _shownGround += (_model.Ground - _shownGround) * k;
        _shownRoof += (_model.Roof - _shownRoof) * k;

        float eps = _c.ChangeEpsilon * 0.5f;

        if (_c.ApplyGlobals.Value)
        {
            // The -1 sent value is outside the cover range, so after a reset the next call always
            // resends.
            if (_groundName.Length > 0 && Mathf.Abs(_shownGround - _sentGroundGlobal) > eps)
            {
                Shader.SetGlobalFloat(_groundId, _shownGround);
                _sentGroundGlobal = _shownGround;
            }
            if (_roofName.Length > 0 && Mathf.Abs(_shownRoof - _sentRoofGlobal) > eps)
            {
                Shader.SetGlobalFloat(_roofId, _shownRoof);
                _sentRoofGlobal = _shownRoof;
            }
        }

        if (_c.ApplyMaterials.Value)
        {
            // Any change above ChangeEpsilon restarts the slice at material 0, so a partly written
            // pass is abandoned for the newer values.
            if (Mathf.Abs(_shownGround - _matGround) > _c.ChangeEpsilon ||
                Mathf.Abs(_shownRoof - _matRoof) > _c.ChangeEpsilon)
            {
                _matGround = _shownGround;
                _matRoof = _shownRoof;
                _matDirty = true;
                _cursor = 0;
            }
        }
    }

    private void CheckScene()
    {
        int h = SceneManager.GetActiveScene().handle;
        if (h != _sceneHandle)
        {
            _sceneHandle = h;
            _rescanAt = Time.time + 5f;   // let the new scene finish instantiating
        }
        float every = _c.MaterialRescanSeconds.Value;
        // Periodic rescans are only scheduled when none is pending, so a scene-change delay is not
        // pushed back.
        if (every > 0f && _rescanAt < 0f) _rescanAt = Time.time + every;
    }

    // ------------------------------------------------------- material work

    private void MaterialSlice()
    {
        if (_rescanAt >= 0f && Time.time >= _rescanAt)
        {
            RescanMaterials();
            float every = _c.MaterialRescanSeconds.Value;
            _rescanAt = every > 0f ? Time.time + every : -1f;
            _matDirty = true;
            _cursor = 0;
        }

        if (!_matDirty) return;
        // At most MaterialsPerTick materials are written per simulation tick; the rest continue on
        // the next tick from _cursor.
        int budget = _c.MaterialsPerTick;
        while (budget-- > 0 && _cursor < _mats.Count)
        {
            var m = _mats[_cursor];
            byte f = _matFlags[_cursor];
            _cursor++;
            if (m == null) continue;   // destroyed between scans; skipped, not reapplied
            if ((f & 1) != 0) m.SetFloat(_groundId, _matGround);
            if ((f & 2) != 0) m.SetFloat(_roofId, _matRoof);
        }
        if (_cursor >= _mats.Count) _matDirty = false;
    }

    /// <summary>
    /// Expensive (walks every material loaded, including those used at main
    /// menu). Only runs on scene changes and every MaterialRescanSeconds.
    /// </summary>
    private void RescanMaterials()
    {
        _mats.Clear();
        _matFlags.Clear();
        // With no target names the list stays empty and MaterialSlice then finishes at once.
        if (_groundName.Length == 0 && _roofName.Length == 0) return;

        var all = Resources.FindObjectsOfTypeAll<Material>();
        for (int i = 0; i < all.Length; i++)
        {
            var m = all[i];
            if (m == null) continue;
            byte f = 0;
            if (_groundName.Length > 0 && m.HasProperty(_groundId)) f |= 1;
            if (_roofName.Length > 0 && m.HasProperty(_roofId)) f |= 2;
            if (f == 0) continue;
            _mats.Add(m);
            _matFlags.Add(f);
        }
        Plugin.Logger.LogInfo($"Material scan: {_mats.Count} of {all.Length} materials have the target properties.");
    }

    // -------------------------------------------------------------- probe

    private void HandleProbe()
    {
        bool trigger = false;
        if (!_inputBroken && _probeKey != KeyCode.None)
        {
            // the legacy Input manager is disabled in some Unity 2022
            // builds and throws when queried; never let that kill the simulation
            try { trigger = Input.GetKeyDown(_probeKey); }
            catch (Exception) { _inputBroken = true; Plugin.Logger.LogWarning("Legacy Input is not available; hotkey disabled. Use Probe.AutoRunDelaySeconds instead."); }
        }

        float delay = _c.ProbeAutoDelaySeconds.Value;
        // The auto probe fires only once per session, measured from the first tick rather than
        // from plugin load.
        if (!_autoProbeDone && delay > 0f && Time.time - _startTime >= delay)
        {
            _autoProbeDone = true;
            trigger = true;
        }

        if (trigger && Time.time >= _nextProbeAt)
        {
            _nextProbeAt = Time.time + 3f;   // a probe run takes seconds; ignore repeats
            HookProbe.Run(_c);
        }
    }
}
