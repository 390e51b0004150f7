/*
 * Holds an ordered list of named colors and finds a color's index by its ARGB value. The shared
 * Default palette is built on first access with 40 opaque colors, in five groups of eight. Each
 * entry is named through UiHelpers.MapKeyToText with a key made of "Color." followed by its hex
 * digits. After that, the same instance is returned on every access.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ControlExtensions
{
    public class ColorPalette
        : List<ColorPaletteEntry>
    {
        /// <summary>
        /// Returns the index of the first entry whose ARGB value matches, or -1 when none does.
        /// Comparing ToArgb values rather than Color instances means a named color such as
        /// Color.Red matches an entry built with FromArgb(0xFF, 0x00, 0x00), which Color equality
        /// alone would not.
        /// </summary>
        public int IndexOfColor(Color color)
        {
            // Color.Empty returns -1 without searching the list.
            if (color != Color.Empty)
            {
                var argb = color.ToArgb();
                for (int i = 0; i < Count; ++i)
                {
                    // The Default entries come from the three-argument FromArgb, so their alpha is
                    // 255. A translucent color with the same RGB values will not match them.
                    if (this[i].Color.ToArgb() == argb)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// This stays null until Default is first read.
        /// </summary>
        private static ColorPalette _default;

        public static ColorPalette Default
        {
            get
            {
                // The palette is built once, and the entry names are looked up at that moment and
                // then kept. Because the result is a mutable List shared by every caller, an Add
                // or Remove made through Default is seen by all later readers.
                _default ??= new ColorPalette
                {
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.000000"), Color.FromArgb(0x00, 0x00, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.993300"), Color.FromArgb(0x99, 0x33, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.333300"), Color.FromArgb(0x33, 0x33, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.003300"), Color.FromArgb(0x00, 0x33, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.003366"), Color.FromArgb(0x00, 0x33, 0x66)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.000080"), Color.FromArgb(0x00, 0x00, 0x80)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.333399"), Color.FromArgb(0x33, 0x33, 0x99)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.333333"), Color.FromArgb(0x33, 0x33, 0x33)),

                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.800000"), Color.FromArgb(0x80, 0x00, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FF6600"), Color.FromArgb(0xFF, 0x66, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.808000"), Color.FromArgb(0x80, 0x80, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.008000"), Color.FromArgb(0x00, 0x80, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.008080"), Color.FromArgb(0x00, 0x80, 0x80)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.0000FF"), Color.FromArgb(0x00, 0x00, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.666699"), Color.FromArgb(0x66, 0x66, 0x99)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.808080"), Color.FromArgb(0x80, 0x80, 0x80)),

                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FF0000"), Color.FromArgb(0xFF, 0x00, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FF9900"), Color.FromArgb(0xFF, 0x99, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.99CC00"), Color.FromArgb(0x99, 0xCC, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.339966"), Color.FromArgb(0x33, 0x99, 0x66)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.33CCCC"), Color.FromArgb(0x33, 0xCC, 0xCC)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.3366FF"), Color.FromArgb(0x33, 0x66, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.800080"), Color.FromArgb(0x80, 0x00, 0x80)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.969696"), Color.FromArgb(0x96, 0x96, 0x96)),

                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FF00FF"), Color.FromArgb(0xFF, 0x00, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FFCC00"), Color.FromArgb(0xFF, 0xCC, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FFFF00"), Color.FromArgb(0xFF, 0xFF, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.00FF00"), Color.FromArgb(0x00, 0xFF, 0x00)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.00FFFF"), Color.FromArgb(0x00, 0xFF, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.00CCFF"), Color.FromArgb(0x00, 0xCC, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.993366"), Color.FromArgb(0x99, 0x33, 0x66)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.C0C0C0"), Color.FromArgb(0xC0, 0xC0, 0xC0)),

                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FF99CC"), Color.FromArgb(0xFF, 0x99, 0xCC)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FFCC99"), Color.FromArgb(0xFF, 0xCC, 0x99)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FFFF99"), Color.FromArgb(0xFF, 0xFF, 0x99)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.CCFFCC"), Color.FromArgb(0xCC, 0xFF, 0xCC)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.CCFFFF"), Color.FromArgb(0xCC, 0xFF, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.99CCFF"), Color.FromArgb(0x99, 0xCC, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.CC99FF"), Color.FromArgb(0xCC, 0x99, 0xFF)),
                    new ColorPaletteEntry(UiHelpers.MapKeyToText("Color.FFFFFF"), Color.FromArgb(0xFF, 0xFF, 0xFF)),
                };

                return _default;
            }
        }
    }
}
