namespace Titanfall2Plugin
{
    /// <summary>The plugin's settings in GameLink.</summary>
    public class Config
    {
        /// <summary>Read rate in Hz; the reader holds it to 100..250.</summary>
        public int Hz { get; set; } = 100;
    }
}
