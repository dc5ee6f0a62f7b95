namespace SotfRealisticWinter
{
    /// <summary>
    /// Custom is listed first, so an unset or default WinterPreset value is Custom.
    /// </summary>
    public enum WinterPreset { Custom, Normal, Heavy, Kamchatka }
    /// <summary>
    /// Low is listed first, so an unset or default PerfProfile value is Low.
    /// </summary>
    public enum PerfProfile { Low, Medium, High, Custom }

    // Весь мод строится на получении данных о температуре и выпадании снега
    public struct WeatherSample
    {
        public float TempC;
        public float Snowfall;
    }

    public struct ModelSettings
    {
        public float SnowIntensity, MeltSpeed, MaxGround, MaxRoof;
        public float RoofAccumulation, RoofMelt, IceFreezeDays, IceThawDays;
    }

}
