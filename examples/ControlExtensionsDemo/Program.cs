/*
 * Builds a window with four drawn frames, a timer that advances the AnimationBox's playing time
 * and swaps its image, and a list of palette names. The play/pause event flips the box's playing
 * flag and sets the timer to match, so the two stay in step. Main sets UiHelpers.Context before
 * the form is built, and the constructor already reads its title through UiHelpers.MapKeyToText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ControlExtensions;

namespace ControlExtensionsDemo
{
    /// <summary>
    /// An AnimationBox playing a few drawn frames, with its play/pause button wired, beside the
    /// default palette's names as ControlExtensionsDemo.dlc gives them.
    /// </summary>
    internal class Program : Form
    {
        private const int FrameMs = 250;

        private readonly Bitmap[] frames = new Bitmap[4];
        private readonly AnimationBox box = new AnimationBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Timer timer = new Timer { Interval = 40 };

        private Program()
        {
            Text = UiHelpers.MapKeyToText("Demo.Title");
            ClientSize = new Size(480, 240);

            for (int i = 0; i < frames.Length; i++)
            {
                frames[i] = new Bitmap(160, 120);
                using (Graphics g = Graphics.FromImage(frames[i]))
                using (var brush = new SolidBrush(ColorPalette.Default[16 + i].Color))
                {
                    g.Clear(Color.White);
                    // Each frame moves the circle 30 pixels right, so frame 3 draws at x = 100,
                    // coloured with palette entry 19.
                    g.FillEllipse(brush, 10 + 30 * i, 30, 40, 40);
                }
            }
            box.Image = frames[0];
            // Four frames of 250 ms give a 1000 ms loop.
            box.OverallMs = frames.Length * FrameMs;
            box.PlayPauseClicked += (sender, e) => timer.Enabled = box.AnimationPlaying = !box.AnimationPlaying;
            timer.Tick += (sender, e) =>
            {
                // With 40 ms ticks the time wraps at OverallMs, which keeps ms / 250 within 0 to
                // 3; for example 960 + 40 = 1000 wraps to 0 and shows frame 0 again.
                box.PlayingMS = (box.PlayingMS + timer.Interval) % box.OverallMs;
                box.Image = frames[box.PlayingMS / FrameMs];
            };
            // The timer runs from the start only if the box begins in the playing state.
            timer.Enabled = box.AnimationPlaying;

            var names = new ListBox { Dock = DockStyle.Right, Width = 160 };
            foreach (ColorPaletteEntry entry in ColorPalette.Default)
                names.Items.Add(entry.Name);

            Controls.Add(box);
            Controls.Add(names);
        }

        [STAThread]
        private static void Main()
        {
            UiHelpers.Context = ControlContext.GetContext(typeof(Program));
            Application.Run(new Program());
        }
    }
}
