using System;

namespace SotfRealisticWinter;

/// <summary>
/// The weather signal the snow system reacts to. Isolated behind one interface
/// so the rest of the mod never touches how it is produced: today it is a
/// self-contained synthetic season cycle (StandaloneWeather).
/// </summary>
public interface IWeatherSource
{
    /// <summary>Current weather; valid after the first Advance call.</summary>
    WeatherSample Current { get; }

    /// <summary>Virtual days elapsed since the source started.</summary>
    float Days { get; }

    /// <summary>
    /// Move forward dtDays virtual days. Day 0 is the start of the cold stretch.
    /// A negative or zero dtDays must be ignored.
    /// </summary>
    void Advance(float dtDays);
}

/// <summary>
/// Smooth synthetic season: cold stretch -> thaw -> cold -> ... with snowfall
/// episodes that only happen while it is cold.
///
/// Layers: season envelope + daily wave + slow noise + episodes.
/// </summary>
public sealed class StandaloneWeather : IWeatherSource
{
    private const float TwoPi = MathF.PI * 2f;

    private readonly WinterConfig _c;
    private readonly Random _rng;
    private readonly int _seed;

    private float _t;
    private float _episodeLeft;   // virtual days remaining in the current episode
    private float _episodePeak;
    private float _gapLeft;       // virtual days until the next attempt
    private float _snow;          // smoothed 0..1

    public WeatherSample Current { get; private set; }
    public float Days => _t;

    public StandaloneWeather(WinterConfig c)
    {
        _c = c;
        _seed = c.Seed.Value;
        _rng = new Random(_seed);
        // The first gap is short so snow can start within the first virtual day.
        _gapLeft = Range(0.1f, 0.6f) * c.EffGapScale;   // first weather soon, not after 3 idle days
        Current = new WeatherSample { TempC = Temperature(0f), Snowfall = 0f };
    }

    // total length of the current episode, in virtual days
    private float _episodeLen = 1f;

    public void Advance(float dtDays)
    {
        if (dtDays <= 0f) return;
        _t += dtDays;

        float temp = Temperature(_t);
        // Snow episodes start and continue only below 1 °C; a warm spell mid-episode drops the
        // target to zero, though the countdown keeps running.
        bool cold = temp < 1.0f;

        // --- episode / gap state machine (forgiving, not a dice roll per tick)
        if (_episodeLeft > 0f)
        {
            _episodeLeft -= dtDays;
            if (_episodeLeft <= 0f)
            {
                _episodeLeft = 0f;
                _gapLeft = Range(0.12f, 0.8f) * _c.EffGapScale;
            }
        }
        else
        {
            _gapLeft -= dtDays;
            if (_gapLeft <= 0f)
            {
                if (cold)
                {
                    _episodeLen = Range(0.3f, 1.0f) * _c.EffEpisodeScale;
                    _episodeLeft = _episodeLen;
                    _episodePeak = Range(_c.EffPeakMin, 1f);
                }
                else
                {
                    // A warm attempt retries every 0.1 virtual days instead of drawing a full
                    // random gap.
                    _gapLeft = 0.1f;   // warm: no snow, try again soon
                }
            }
        }

        float snowTarget = 0f;
        if (_episodeLeft > 0f && cold)
        {
            // k runs from 0 at episode start to 1 at the end; sin(pi*k) peaks at mid-episode.
            float k = 1f - _episodeLeft / _episodeLen;          // 0..1 progress
            float curve = Smooth01(MathF.Sin(MathF.PI * k));    // fade in / sustain / fade out
            snowTarget = _episodePeak * curve;
        }
        // Rate 12 per virtual day: over a 0.05-day step snowfall moves 60% of the way to the
        // target; dtDays of 1/12 or more jumps straight there.
        _snow += (snowTarget - _snow) * MathF.Min(1f, dtDays * 12f);

        Current = new WeatherSample { TempC = temp, Snowfall = _snow };
    }

    /// <summary>
    /// Seasonal temperature curve: the cold mean is held for the cold days,
    /// then a smooth one-day ramp leads to the thaw mean. When the cycle loops,
    /// the first day of the next cycle ramps back down to the cold mean.
    /// A daily swing and a slow drift are added on top.
    /// </summary>
    private float Temperature(float t)
    {
        float coldD = _c.EffColdDays;
        float cycleD = coldD + _c.EffThawDays;       // length of one cycle
        bool loop = _c.LoopCycle.Value;
        // Without looping, time is held just short of the cycle end, so the temperature stays at
        // the thaw mean.
        float x = loop ? t % cycleD : MathF.Min(t, cycleD - 0.001f); // position in the cycle

        // wrap overlap: while x<1 at the start of a repeated cycle, ramp back
        // from the thaw mean down to the cold mean instead of jumping.
        float phase;
        // Skipped in the very first cycle, which starts straight in the cold valley instead of
        // ramping down.
        if (loop && t >= cycleD && x < 1f)
            phase = 1f - Smooth01(x);
        else if (x < coldD)
            phase = 0f;                          // clear freeze: hold the low valley
        else
            phase = Smooth01((x - coldD) / 1f);   // 1-day ramp into the thaw

        float mean = _c.EffColdMeanC + (_c.EffThawMeanC - _c.EffColdMeanC) * phase;
        // The 0.3-day offset shifts the daily sine so its peak falls at 0.55 of each virtual day.
        float wave = _c.DailySwingC.Value * MathF.Sin(TwoPi * (t - 0.3f));     // daily swing
        float drift = Noise(t * 0.8f) * 2.5f;                                   // slow drift
        return mean + wave + drift;
    }

    private float Range(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

    private static float Smooth01(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    // tiny deterministic value noise (no dependency on Unity's Perlin here, so
    // the simulation stays reproducible for a given seed)
    private float Noise(float x)
    {
        int i0 = (int)MathF.Floor(x);
        float f = x - i0;
        float a = Hash(i0), b = Hash(i0 + 1);
        f = f * f * (3f - 2f * f);
        return a + (b - a) * f;
    }

    private float Hash(int i)
    {
        // Integer overflow wraps here, which the hash relies on; the project must not be built
        // with checked arithmetic.
        int h = i * 374761393 + _seed * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        h = h ^ (h >>> 16);
        // Low 24 bits over 0x7FFFFF give 0..about 2, so the result spans -1 to about 1.
        return (h & 0xFFFFFF) / (float)0x7FFFFF - 1f;   // -1..1
    }
}
