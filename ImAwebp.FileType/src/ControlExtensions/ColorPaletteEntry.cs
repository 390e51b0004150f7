/*
 * Pairs a display name with a color, one per ColorPalette entry.
 */
using System.Drawing;

namespace ControlExtensions
{
    public class ColorPaletteEntry
    {
        public string Name;
        public Color Color;

        public ColorPaletteEntry(string name, Color color)
        {
            Name = name;
            Color = color;
        }
    }
}
