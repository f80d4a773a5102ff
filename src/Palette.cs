namespace WardCores
{
    // Text colours for the hover lines, hex strings because that is what the game's rich text takes: blue is
    // stored energy, green a full shield, orange a partial one, red a shield that is not ready.
    internal static class Palette
    {
        internal const string Energy = "#5AB4FF";
        internal const string Full = "#7CDB7C";
        internal const string Bleeding = "#FFA64D";
        internal const string Off = "#FF6E6E";

        /// <summary>
        /// The caller must close the tag with "&lt;/color&gt;"; Paint does both.
        /// </summary>
        internal static string Tag(string color)
        {
            return "<color=" + color + ">";
        }

        internal static string Paint(string color, string text)
        {
            return Tag(color) + text + "</color>";
        }
    }
}
