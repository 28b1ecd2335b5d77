/*
 * Holds the shared dark colour palette and a font helper. The colours are opaque RGB values (alpha
 * 255), ordered from the darkest background through lighter surfaces and borders to text, accent
 * and status colours.
 */
using System.Drawing;

namespace MzansiCall.UI
{
    public static class Theme
    {
        public static readonly Color Background = Color.FromArgb(6, 12, 25);
        public static readonly Color Surface = Color.FromArgb(10, 20, 36);
        public static readonly Color Surface2 = Color.FromArgb(14, 29, 50);
        public static readonly Color Surface3 = Color.FromArgb(20, 40, 66);
        public static readonly Color Border = Color.FromArgb(38, 65, 94);
        public static readonly Color Text = Color.FromArgb(248, 250, 252);
        public static readonly Color Muted = Color.FromArgb(160, 177, 196);
        public static readonly Color Accent = Color.FromArgb(0, 204, 112);
        public static readonly Color AccentHover = Color.FromArgb(0, 171, 96);
        public static readonly Color Secondary = Color.FromArgb(0, 120, 255);
        public static readonly Color Highlight = Color.FromArgb(255, 193, 7);
        /// <summary>
        /// Same value as Accent.
        /// </summary>
        public static readonly Color Success = Color.FromArgb(0, 204, 112);
        public static readonly Color Danger = Color.FromArgb(239, 55, 66);
        public static readonly Color Warning = Color.FromArgb(255, 170, 0);

        /// <summary>
        /// Returns a new Segoe UI font on every call, and because Font is IDisposable the caller
        /// owns it.
        /// </summary>
        public static Font Font(float size, FontStyle style = FontStyle.Regular)
        {
            return new Font("Segoe UI", size, style);
        }
    }
}
