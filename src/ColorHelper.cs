using UnityEngine;

namespace MapEnhancer.Helpers
{
    /// <summary>
    /// Converts colours to and from the "#RRGGBB" text the settings window's colour pickers use.
    /// </summary>
    public static class ColorHelper
    {
        public static string HexFromColor(Color color)
        {
            return "#" + ColorUtility.ToHtmlStringRGB(color);
        }

        /// <summary>
        /// Takes "#RRGGBB", the "#" optional. Anything else fails and leaves the colour white.
        /// </summary>
        public static bool TryColorFromHex(string hex, out Color color)
        {
            color = Color.white;
            if (string.IsNullOrWhiteSpace(hex))
            {
                return false;
            }

            string digits = hex.Trim().TrimStart('#');
            if (digits.Length != 6)
            {
                return false;
            }

            return ColorUtility.TryParseHtmlString("#" + digits, out color);
        }
    }
}
