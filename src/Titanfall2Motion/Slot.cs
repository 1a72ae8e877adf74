/*
 * Holds the display name of each of the plugin's nineteen inputs, indexed by slot.
 */
namespace Titanfall2Motion
{
    /// <summary>The plugin's inputs as GameLink lists them, in the slot order of TitanMotion.</summary>
    internal static class Slot
    {
        /// <summary>
        /// A name's position in the array is its slot index, so inserting or reordering entries
        /// shifts the slot of every later name.
        /// </summary>
        public static readonly string[] Names =
        {
            "Pitch",
            "Roll",
            "Heading",
            "Surge G",
            "Sway G",
            "Heave G",
            "Speed m/s",
            "Lean pitch",
            "Lean roll",
            "Stride pitch",
            "Stride roll",
            "Dash pitch",
            "Dash roll",
            "Land pitch",
            "Hit pitch",
            "Hit roll",
            "Velocity forward",
            "Velocity right",
            "Velocity up",
        };
    }
}
