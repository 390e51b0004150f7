/*
 * Tests the ControlExtensions library through its public members. A Box subclass of AnimationBox
 * fixes a 200 x 100 size and counts PlayPauseClicked events, so clicks can be simulated at known
 * points. The dictionary tests write .dlc files beside the test assembly, open a ControlContext on
 * each and check text, number and enum lookups. Contexts are kept by id across calls, so each
 * dictionary gets its own id, and the UiHelpers test puts back the static context it sets.
 */
extern alias webp;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using webp::ControlExtensions;
using Xunit;

/// <summary>The ControlExtensions library (needs a display: the tests run under Xvfb).</summary>
public class AnimationBoxTests
{
    /// <summary>
    /// The fixed size is what the strip and slider coordinates in these tests are measured against.
    /// </summary>
    private class Box : AnimationBox
    {
        /// <summary>
        /// Counts PlayPauseClicked events; the tests compare it to see whether a click reached the
        /// button.
        /// </summary>
        public int PlayPauseClicks;

        public Box()
        {
            Size = new Size(200, 100);
            PlayPauseClicked += (sender, e) => PlayPauseClicks++;
        }

        /// <summary>
        /// Calls the protected OnMouseClick directly, so no real mouse input is needed: one left
        /// click at client coordinates x, y.
        /// </summary>
        public void ClickAt(int x, int y) => OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
    }

    // At 100 % the strip is the bottom 48 px; the play/pause cell is x 24-48, y 64-88; the
    // slider runs from x 72 to 176 along y 76.

    [Fact]
    public void ClicksOnTheButtonAndOutsideTheStrip()
    {
        using (var box = new Box())
        {
            box.ClickAt(36, 76);
            Assert.Equal(1, box.PlayPauseClicks);
            Assert.True(box.ShowButtons);

            // x 100 lies on the slider, between 72 and 176, so the click neither toggles
            // play/pause nor hides the strip.
            box.ClickAt(100, 76);
            Assert.Equal(1, box.PlayPauseClicks);
            Assert.True(box.ShowButtons);

            // y 20 is above the 48 px strip, which starts at y 52, and a click there hides the
            // buttons.
            box.ClickAt(100, 20);
            Assert.False(box.ShowButtons);

            // While hidden, a click on the button cell only shows the strip again.
            box.ClickAt(36, 76);
            Assert.True(box.ShowButtons);
            Assert.Equal(1, box.PlayPauseClicks);
        }
    }

    [Fact]
    public void OverallMsMustBePositive()
    {
        using (var box = new Box())
        {
            // Setting zero throws with this exact message, and after the rejected set OverallMs
            // still reads 1.
            Assert.Equal("OverallMs must be > 0!", Assert.ThrowsAny<Exception>(() => box.OverallMs = 0).Message);
            Assert.Equal(1, box.OverallMs);
        }
    }

    [Fact]
    public void ImageRectangleForEachSizeMode()
    {
        using (var box = new Box { Padding = new Padding(5) })
        using (var image = new Bitmap(50, 50))
        {
            // Normal puts the 50 x 50 image at its natural size at the padding's top-left corner,
            // (5, 5).
            Assert.Equal(new Rectangle(5, 5, 50, 50), box.ImageRectangleFromSizeMode(image, PictureBoxSizeMode.Normal));
            // CenterImage: (200 - 50) / 2 = 75 and (100 - 50) / 2 = 25.
            Assert.Equal(new Rectangle(75, 25, 50, 50), box.ImageRectangleFromSizeMode(image, PictureBoxSizeMode.CenterImage));
            // Zoom scales by min(200 / 50, 100 / 50) = 2 to 100 x 100 and centres over the full
            // client width, (200 - 100) / 2 = 50, at y 0; the 5 px padding is not taken off here.
            Assert.Equal(new Rectangle(50, 0, 100, 100), box.ImageRectangleFromSizeMode(image, PictureBoxSizeMode.Zoom));
        }
    }

    [Fact]
    public void SliderShowsTheElapsedPartInTheAccentColour()
    {
        using (var box = new Box { OverallMs = 1000, PlayingMS = 500, ButtonAccentColor = Color.Lime, ButtonForeColor = Color.White })
        using (var bitmap = new Bitmap(200, 100))
        {
            box.DrawToBitmap(bitmap, box.ClientRectangle);

            // 500 of 1000 ms have elapsed, so the 104 px slider from x 72 is accented up to 72 +
            // 104 / 2 = 124: x 90 falls before that point, x 160 after it.
            Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(90, 76).ToArgb());
            Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(160, 76).ToArgb());
        }
    }
}

public class ColorPaletteTests
{
    [Fact]
    public void DefaultPaletteAndIndexOfColor()
    {
        ColorPalette palette = ColorPalette.Default;

        // The default palette has 40 entries, and IndexOfColor gives -1 both for Color.Empty and
        // for a colour no entry holds.
        Assert.Equal(40, palette.Count);
        Assert.Equal(16, palette.IndexOfColor(Color.Red));
        Assert.Equal(39, palette.IndexOfColor(Color.FromArgb(255, 255, 255)));
        Assert.Equal(-1, palette.IndexOfColor(Color.Empty));
        Assert.Equal(-1, palette.IndexOfColor(Color.FromArgb(1, 2, 3)));
    }
}

public class DictionaryTests
{
    /// <summary>A context whose dictionary is the file id.dlc beside the test assembly, read in the given UI language.</summary>
    private static ControlContext Context(string id, string language, params string[] lines)
    {
        var assembly = typeof(DictionaryTests).Assembly;
        // Writes the dictionary beside the test assembly, overwriting any earlier file of the same
        // name.
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(assembly.Location), id + ".dlc"), lines);
        var context = ControlContext.GetContext(id, assembly, id);
        CultureInfo culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo(language);
        try
        {
            // This lookup runs while the culture is switched, so the context reads its dictionary
            // in that language; the theory's later lookups, made after the culture is restored,
            // still return that language's text.
            context.MapKeyToText("");
        }
        finally
        {
            // Restoring in finally keeps the switched culture from leaking into other tests, even
            // if the lookup throws.
            CultureInfo.CurrentUICulture = culture;
        }
        return context;
    }

    /// <summary>
    /// Under de-DE, the "= [fr-FR]" and "= [es-ES]" lines add alias languages, and the "=" lines
    /// after Colour=Farbe give the aliases their own values, so fr-FR reads Couleur. A trailing
    /// backslash continues a value on the next line, whose leading spaces are dropped, giving "Ein
    /// Satz".
    /// </summary>
    private static readonly string[] Sections =
    {
        "# Sections",
        "[en-US]",
        "Colour=Colour",
        "[de-DE]",
        "= [fr-FR]",
        "= [es-ES]",
        "Colour=Farbe",
        "=Couleur",
        "=Color",
        "Long=Ein \\",
        "   Satz",
        "[it-IT]",
        "Colour=Colore",
    };

    [Theory]
    [InlineData("de-DE", "Farbe", "Ein Satz")]
    [InlineData("fr-FR", "Couleur", "Ein Satz")]
    [InlineData("it-IT", "Colore", "Long")]
    [InlineData("ja-JP", "Colour", "Long")]
    public void SectionOfTheLanguageItsAliasOrTheFirst(string language, string colour, string sentence)
    {
        ControlContext context = Context("Sections" + language, language, Sections);

        // Keys match regardless of case. For fr-FR, Long has no alias value and falls back to the
        // de-DE text. it-IT has no Long, and ja-JP has no section and uses the first one, en-US;
        // in both cases Long comes back as the key itself.
        Assert.Equal(colour, context.MapKeyToText("colour"));
        Assert.Equal(sentence, context.MapKeyToText("Long"));
        // An absent key is returned unchanged.
        Assert.Equal("Absent", context.MapKeyToText("Absent"));
    }

    private enum Mode { None, One, Two }

    [Fact]
    public void NumbersAndEnums()
    {
        ControlContext context = Context("Numbers", "en-US", "[en-US]", "Size=12", "Word=twelve", "Mode=2");

        // A value that is not a number ("twelve") or a missing key gives the default.
        Assert.Equal(12, context.MapKeyToInt("Size", 0));
        Assert.Equal(7, context.MapKeyToInt("Word", 7));
        Assert.Equal(7, context.MapKeyToInt("Absent", 7));
        // The enum is read from its number, so "2" gives Mode.Two; a value that does not parse
        // gives the default.
        Assert.Equal(Mode.Two, context.MapKeyToEnum("Mode", Mode.None));
        Assert.Equal(Mode.One, context.MapKeyToEnum("Word", Mode.One));
    }

    [Fact]
    public void GetContextKeepsTheFirstContextOfAnId()
    {
        var assembly = typeof(DictionaryTests).Assembly;
        ControlContext first = ControlContext.GetContext("Kept", assembly, "Kept");

        // A second GetContext with the same id returns the first instance, ignoring the other
        // assembly and the null dictionary name.
        Assert.Same(first, ControlContext.GetContext("Kept", typeof(object).Assembly, null));
        Assert.Equal("Kept", first.DlcName);
    }

    [Fact]
    public void UiHelpersMapThroughTheirContext()
    {
        var assembly = typeof(DictionaryTests).Assembly;
        File.WriteAllLines(Path.Combine(Path.GetDirectoryName(assembly.Location), "Helpers.dlc"), new[] { "[en-US]", "Title=Demo" });
        // UiHelpers.Context is static and shared by every test, so it is set only inside try and
        // reset in finally.
        UiHelpers.Context = ControlContext.GetContext("Helpers", assembly, "Helpers");
        try
        {
            Assert.Equal("Demo", UiHelpers.MapKeyToText("Title"));
        }
        finally
        {
            UiHelpers.Context = null;
        }
        // With no context set, MapKeyToText returns the key.
        Assert.Equal("Title", UiHelpers.MapKeyToText("Title"));
    }

    [Theory]
    [InlineData("a", false, true)]
    [InlineData("b", true, false)]
    [InlineData("c", false, true)]
    public void EnvironmentGetBool(string key, bool defaultValue, bool expected)
    {
        // Entries are separated by ";". A bare name ("A") counts as true, and names match without
        // regard to case. "c=maybe" is not a boolean, yet c still reads true through the later
        // "c=TRUE".
        Environment.SetEnvironmentVariable("FILETYPES_TEST_FLAGS", "A;b=false;c=maybe;c=TRUE");
        Assert.Equal(expected, UiHelpers.EnvironmentGetBool("FILETYPES_TEST_FLAGS", key, defaultValue));
        // An unset variable gives the default for every key.
        Assert.Equal(defaultValue, UiHelpers.EnvironmentGetBool("FILETYPES_TEST_UNSET", key, defaultValue));
    }
}
