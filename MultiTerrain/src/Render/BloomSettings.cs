namespace MultiTerrain.Render
{
    /// <summary>
    /// The values of the bloom post-process. A value type: the simulation blends into its own copy,
    /// so the presets are never changed by it.
    /// </summary>
    public struct BloomSettings
    {
        public string Name;
        /// <summary>Brightness (0 to 1) above which a pixel blooms.</summary>
        public float BloomThreshold;
        /// <summary>Blur spread of the bloom, in pixels.</summary>
        public float BlurAmount;
        public float BloomIntensity;
        public float BaseIntensity;
        public float BloomSaturation;
        public float BaseSaturation;

        public BloomSettings(string name, float bloomThreshold, float blurAmount, float bloomIntensity, float baseIntensity,
            float bloomSaturation, float baseSaturation)
        {
            Name = name;
            BloomThreshold = bloomThreshold;
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }

        public static bool operator ==(BloomSettings a, BloomSettings b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BloomSettings a, BloomSettings b)
        {
            return !a.Equals(b);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Looked up by Name from level actions; index 3 flashes the screen when the player is
        /// hit and index 5 is the simulation's normal look.
        /// </summary>
        public static BloomSettings[] PresetSettings =
        {
            new BloomSettings("Default", 0.25f, 4, 1.25f, 1, 1, 1),
            new BloomSettings("Soft", 0, 3, 1, 1, 1, 1),
            new BloomSettings("Desaturated", 0.5f, 8, 2, 1, 0, 1),
            new BloomSettings("Saturated", 0.25f, 4, 2, 1, 2, 0),
            new BloomSettings("Blurry", 0, 2, 1, 0.1f, 1, 1),
            new BloomSettings("Subtle", 0.5f, 2, 1, 1, 1, 1),
        };
    }
}
