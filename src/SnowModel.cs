using System;

namespace SotfRealisticWinter;

/// <summary>
/// Coarse snow cover for the ground and for roofs, each up to its own maximum, plus the frozen fraction of open water.
/// Stepped in in-game days, in sub-steps of at most 0.05 day.
/// </summary>
public sealed class SnowModel
{
    public const float AccumPerDay = 0.75f;
    public const float MeltPerDegreeDay = 0.25f;
    public const float SublimationPerDay = 0.004f;
    private const float MaxSubStepDays = 0.05f;

    public float Ground;
    public float Roof;
    public float Ice;

    public SnowModel(float ground, float roof)
    {
        Ground = Math.Clamp(ground, 0f, 1f);
        Roof = Math.Clamp(roof, 0f, 1f);
    }

    public void Step(float dtDays, in WeatherSample w, in ModelSettings s)
    {
        if (dtDays <= 0f) return;

        // Example: 0.12 days gives 3 steps of 0.04.
        int steps = Math.Max(1, (int)MathF.Ceiling(dtDays / MaxSubStepDays));
        float h = dtDays / steps;
        for (int n = 0; n < steps; n++)
        {
            Ground = Advance(Ground, s.MaxGround, h, in w, 1f, 1f, in s);
            Roof = Advance(Roof, s.MaxRoof, h, in w, s.RoofAccumulation, s.RoofMelt, in s);

            // freezing starts below -1 degrees (full speed at -5), thawing above 0 (full speed at +3)
            float freeze = Math.Clamp(-(w.TempC + 1f) / 4f, 0f, 1f);
            float thaw = Math.Clamp(w.TempC / 3f, 0f, 1f);
            Ice = Math.Clamp(Ice
                + h * freeze / MathF.Max(0.05f, s.IceFreezeDays)
                - h * thaw / MathF.Max(0.05f, s.IceThawDays), 0f, 1f);
        }
    }

    private static float Advance(float cover, float max, float h, in WeatherSample w, float accumMul, float meltMul, in ModelSettings s)
    {
        // A maximum of zero or near it turns this cover off entirely.
        if (max <= 0.0001f) return 0f;

        // Above freezing the snowfall fades out and is gone at +1.5 degrees.
        float tf = w.TempC <= 0f ? 1f : Math.Clamp(1f - w.TempC / 1.5f, 0f, 1f);
        float gain = w.Snowfall * tf * AccumPerDay * s.SnowIntensity * accumMul * h;
        // At half of max the gain is scaled to 0.75.
        gain *= 1f - 0.5f * (cover / max);   // a full cover takes on only half as much

        float melt = MathF.Max(0f, w.TempC) * MeltPerDegreeDay * s.MeltSpeed * meltMul * h;
        float sublimation = w.TempC <= 0f && w.Snowfall < 0.05f ? SublimationPerDay * h : 0f;   // dry cold

        // The clamp keeps the cover within 0..max even when melt exceeds what is there.
        return Math.Clamp(cover + gain - melt - sublimation, 0f, max);
    }
}
