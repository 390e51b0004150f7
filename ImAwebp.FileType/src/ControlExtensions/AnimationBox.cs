/*
 * Draws a picture box with an optional strip along the bottom that holds a play/pause button and a
 * time slider, and an optional one-pixel border around where the image lands. Each appearance
 * setter stores the new value and invalidates only that bottom strip; the border color repaints
 * the whole control. OnPaint lays out the slider and button from the thumb radius, which the
 * constructor scales once for the window's DPI. OnMouseClick uses the same button geometry for
 * hit-testing: a hit on the button raises PlayPauseClicked, and other clicks toggle ShowButtons.
 * Playback itself is driven from outside, by setting PlayingMS, OverallMs and AnimationPlaying.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ControlExtensions
{
    public class AnimationBox : PictureBox
    {
        /// <summary>
        /// These hold the pen width and thumb radius for the current DPI. They start at their 100%
        /// values, and the constructor replaces them once, from ScaleFactor.
        /// </summary>
        private int penWidthScaled = PENWIDTH_100;
        private const int PENWIDTH_100 = 2;
        private int ThumbRadiusScaled = THUMBRADIUS_100;
        private const int THUMBRADIUS_100 = 12;

        private const bool ShowPlayPauseButton = true;

        private long _PlayingMS;

        /// <summary>
        /// Gets or sets the current playing position in milliseconds. Should be from 0 to OverallMs.
        /// </summary>
        public long PlayingMS
        {
            get => _PlayingMS;
            // The value is not clamped. A position outside 0..OverallMs puts the thumb off the
            // track, and DrawTimeSlider then skips any segment whose length would be zero or
            // negative.
            set
            {
                if (value != _PlayingMS)
                {
                    _PlayingMS = value;
                    // Only the bottom strip is repainted; the image area above it is left as it
                    // is.
                    Invalidate(ControlsArea());
                }
            }
        }

        private long _OverallMs = 1;

        /// <summary>
        /// Gets or sets the overall length/duration in milliseconds. Must be bigger than zero.
        /// </summary>
        public long OverallMs
        {
            get => _OverallMs;
            set
            {
                // This check, together with the backing field starting at 1, means DrawTimeSlider
                // never divides by zero when it computes the thumb position.
                if (value <= 0)
                {
                    throw new Exception("OverallMs must be > 0!");
                }
                if (value != _OverallMs)
                {
                    _OverallMs = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        private Color _BackColor = Color.Black;

        /// <summary>
        /// Gets or sets the color of the button back color
        /// </summary>
        public Color ButtonBackColor
        {
            get => _BackColor;
            set
            {
                if (value != _BackColor)
                {
                    _BackColor = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        private Color _ForeColor = Color.White;

        /// <summary>
        /// Gets or sets the color of the button fore color
        /// </summary>
        public Color ButtonForeColor
        {
            get => _ForeColor;
            set
            {
                if (value != _ForeColor)
                {
                    _ForeColor = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        private Color _AccentColor = Color.Gold;

        /// <summary>
        /// Gets or sets the color of the button accent color
        /// </summary>
        public Color ButtonAccentColor
        {
            get => _AccentColor;
            set
            {
                if (value != _AccentColor)
                {
                    _AccentColor = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        private bool _AnimationPlaying = true;

        /// <summary>
        /// Gets or sets, as the button shows, whether the animation is playing or paused
        /// </summary>
        public bool AnimationPlaying
        {
            get => _AnimationPlaying;
            set
            {
                if (value != _AnimationPlaying)
                {
                    _AnimationPlaying = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        private bool _ShowButtons = true;

        /// <summary>
        /// Gets or sets whether the controls are visible
        /// </summary>
        public bool ShowButtons
        {
            get => _ShowButtons;
            set
            {
                if (value != _ShowButtons)
                {
                    _ShowButtons = value;
                    Invalidate(ControlsArea());
                }
            }
        }

        /// <summary>
        /// Rectangle that contains the controls (buttons and time slider)
        /// </summary>
        private Rectangle ControlsArea() =>
            new Rectangle(
                ClientRectangle.X,
                ClientRectangle.Y + ClientRectangle.Height - 2 * (2 * ThumbRadiusScaled),
                ClientRectangle.Width,
                2 * (2 * ThumbRadiusScaled));

        [DllImport("user32.dll")]
        static extern int GetDpiForWindow(IntPtr hWnd);

        private float GetWindowScaleFactor(IntPtr windowHandle)
        {
            try
            {
                // Windows reports 96 DPI at 100% scaling, so 144 DPI gives 1.5. If the call
                // throws, the factor falls back to 1.
                return GetDpiForWindow(windowHandle) / 96f;
            }
            catch
            {
                return 1f;
            }
        }

        private float ScaleFactor = 1;

        /// <summary>
        /// This rounds with a 0.4 bias rather than 0.5. At a factor of 1.25, a width of 2 becomes
        /// 2.5 + 0.4 = 2.9, which truncates to 2, and a radius of 12 becomes 15.4, which truncates
        /// to 15. At 1.5, 12 becomes 18.
        /// </summary>
        private int ScaleInt(int value) => (int)((value * ScaleFactor) + 0.4f);

        public AnimationBox()
            : base()
        {
            // Reading Handle creates the window handle here so that its DPI can be queried.
            // Nothing in this class updates ScaleFactor afterward, so these sizes stay fixed for
            // the life of the control.
            ScaleFactor = GetWindowScaleFactor(Handle);
            penWidthScaled = ScaleInt(PENWIDTH_100);
            ThumbRadiusScaled = ScaleInt(THUMBRADIUS_100);
        }

        /// <summary>
        /// Grows the rectangle outward by the padding on each side. Rectangle is a struct, so the
        /// caller's copy is unchanged; DeflateRect does the inverse.
        /// </summary>
        public static Rectangle InflateRect(Rectangle rect, Padding padding)
        {
            rect.X -= padding.Left;
            rect.Y -= padding.Top;

            rect.Width += padding.Horizontal;
            rect.Height += padding.Vertical;

            return rect;
        }

        public static Rectangle DeflateRect(Rectangle rect, Padding padding)
        {
            rect.X += padding.Left;
            rect.Y += padding.Top;

            rect.Width -= padding.Horizontal;
            rect.Height -= padding.Vertical;

            return rect;
        }

        /// <summary>
        /// Computes where the image would be placed for the given mode, inside the client area
        /// minus Padding. A null picture, or a mode with no case below (such as StretchImage),
        /// returns the padded client rectangle unchanged.
        /// </summary>
        public Rectangle ImageRectangleFromSizeMode(Image picture, PictureBoxSizeMode mode)
        {
            Rectangle rect = DeflateRect(ClientRectangle, Padding);

            if (picture != null)
            {
                switch (mode)
                {
                    case PictureBoxSizeMode.Normal:
                    case PictureBoxSizeMode.AutoSize:
                        rect.Size = picture.Size;

                        break;
                    // Centers the image in the padded area. If the image is larger than that area,
                    // the offset goes negative and the rectangle starts left of or above it.
                    case PictureBoxSizeMode.CenterImage:
                        rect.X += (rect.Width - picture.Width) / 2;
                        rect.Y += (rect.Height - picture.Height) / 2;
                        rect.Size = picture.Size;

                        break;
                    // Fits the whole image using the smaller of the two ratios, measured against
                    // the full client rectangle. For example, a 400x300 client and an 800x400
                    // image give a ratio of 0.5, so the image rectangle is 400x200, placed at (0,
                    // 50).
                    case PictureBoxSizeMode.Zoom:
                        Size imageSize = picture.Size;
                        float ratio = Math.Min((float)ClientRectangle.Width / imageSize.Width, (float)ClientRectangle.Height / imageSize.Height);
                        rect.Width = (int)(imageSize.Width * ratio);
                        rect.Height = (int)(imageSize.Height * ratio);
                        rect.X = (ClientRectangle.Width - rect.Width) / 2;
                        rect.Y = (ClientRectangle.Height - rect.Height) / 2;
                        break;
                }
            }

            return rect;
        }

        public Rectangle ImageRectangle => ImageRectangleFromSizeMode(Image, SizeMode);

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base class paints the image first, so the controls and border drawn below appear
            // on top of it.
            base.OnPaint(e);

            Graphics g = e.Graphics;

            // While the controls are hidden, only the image border below is drawn.
            if (ShowButtons)
            {
                // The back pen is twice as wide as the others. Each shape is drawn with it first
                // and then with the fore or accent pen on top, which leaves a back-colored outline
                // around every control.
                using (var accentPen = new Pen(ButtonAccentColor, penWidthScaled))
                using (var forePen = new Pen(ButtonForeColor, penWidthScaled))
                using (var backPen = new Pen(ButtonBackColor, 2 * penWidthScaled))
                using (var foreBrush = new SolidBrush(ButtonForeColor))
                {
                    accentPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    accentPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    forePen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    forePen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    backPen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    backPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;

                    // This has the same value as ThumbRadiusScaled. At a radius of 12, the layout
                    // is: a 24-pixel left margin, the 24-pixel button cell at x 24..48, a 24-pixel
                    // gap, then the slider from x 72 to 24 pixels short of the right edge. Both
                    // are centered on bottom minus 24, the middle of the 48-pixel ControlsArea.
                    int radiusScaled = ScaleInt(THUMBRADIUS_100);
                    int widthScaled = 2 * radiusScaled;

                    int x0 = ClientRectangle.X + widthScaled + 2 * widthScaled;
                    int y = ClientRectangle.Y + ClientRectangle.Height - widthScaled;
                    int width = ClientRectangle.Width - x0 - widthScaled;

                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    var sliderRect = new Rectangle(x0, y - radiusScaled, width, radiusScaled * 2);
                    DrawTimeSlider(g, sliderRect, backPen, forePen, accentPen);

                    var playButtonRect = new Rectangle(widthScaled, y - radiusScaled, 2 * radiusScaled, 2 * radiusScaled);
                    // The cell shrinks by twice the pen width on each side so the wide back
                    // outline stays inside it: at 100% scaling, 24 - 2*4 = 16 pixels.
                    playButtonRect.Inflate(-2 * penWidthScaled, -2 * penWidthScaled);

                    // While the animation is playing, the pause symbol is drawn; while it is
                    // paused, the play triangle is drawn.
                    if (AnimationPlaying)
                    {
                        DrawPauseButton(g, playButtonRect, backPen, forePen, foreBrush);
                    }
                    else
                    {
                        DrawPlayButton(g, playButtonRect, backPen, forePen, foreBrush);
                    }
                }
            }

            // Setting the color to Color.Empty turns the border off. The rectangle grows by 1 so
            // the line sits just outside the image. Width and height are reduced by 1 because
            // DrawRectangle with a 1-pixel pen covers one pixel more than the given size.
            if (ImageBorderColor != Color.Empty)
            {
                Rectangle rect = ImageRectangle;
                rect.Inflate(1, 1);

                using (Pen pen = new(ImageBorderColor))
                {
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                }
            }
        }

        private Color _ImageBorderColor = Color.Gray;
        public Color ImageBorderColor
        {
            get => _ImageBorderColor;
            set
            {
                if (value != _ImageBorderColor)
                {
                    _ImageBorderColor = value;
                    // This invalidates the whole control, because the border surrounds the image
                    // rather than lying in the bottom strip.
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// The thumb position is proportional: a 200-pixel track with PlayingMS 500 and OverallMs
        /// 2000 puts x at r.X + 50. The unplayed part, from x+1 to the right end, is drawn in the
        /// fore color and the played part in the accent color, each over a wider back line. The
        /// thumb circle is drawn last.
        /// </summary>
        private void DrawTimeSlider(Graphics g, Rectangle r, Pen backPen, Pen forePen, Pen accentPen)
        {
            int radius = r.Height / 2;
            int y = r.Y + radius;

            int x = r.X + (int)(r.Width * PlayingMS / (float)OverallMs);

            if (x + 1 < r.X + r.Width)
            {
                g.DrawLine(backPen, x + 1, y, r.X + r.Width, y);
            }

            if (x + 1 < r.X + r.Width)
            {
                g.DrawLine(forePen, x + 1, y, r.X + r.Width, y);
            }

            if (x > r.X)
            {
                // The line stops half the pen width before x, so its round cap ends at the thumb
                // center instead of reaching past it.
                g.DrawLine(backPen, r.X, y, x - backPen.Width / 2f, y);
            }

            if (x > r.X)
            {
                g.DrawLine(accentPen, r.X, y, x - accentPen.Width / 2f, y);
            }

            g.DrawEllipse(backPen, x - radius, y - radius, 2 * radius, 2 * radius);
            g.DrawEllipse(accentPen, x - radius, y - radius, 2 * radius, 2 * radius);
        }

        /// <summary>
        /// Draws a right-pointing triangle as tall as r, whose width is the height of an
        /// equilateral triangle, centered across the cell. For r.Height 16, triangleHeight is about
        /// √(256 − 64) ≈ 13.86, and left is offset by about 1.07.
        /// </summary>
        private void DrawPlayButton(Graphics g, Rectangle r, Pen backPen, Pen forePen, Brush foreBrush)
        {
            float side = r.Height;
            float triangleHeight = (float)Math.Sqrt(r.Height * r.Height - r.Height / 2 * r.Height / 2);
            float left = r.Left + (side - triangleHeight) / 2;

            var points = new PointF[]
            {
            new PointF(left, r.Top),
            new PointF(left + triangleHeight, r.Top + side / 2),
            new PointF(left, r.Bottom)
            };

            g.DrawPolygon(backPen, points);
            g.DrawPolygon(forePen, points);
            g.FillPolygon(foreBrush, points);
        }

        private void DrawPauseButton(Graphics g, Rectangle r, Pen backPen, Pen forePen, Brush foreBrush)
        {
            // The two bars are separated by four pen widths. With a pen width of 2 and a 16-pixel
            // r, the gap is 8 and each bar is (16 − 8) / 2 = 4 pixels wide; the second bar is
            // aligned to r's right edge.
            int spaceBetween = (2 * penWidthScaled) * 2;

            var rect0 = new Rectangle(
                    r.X,
                    r.Y,
                    (r.Width - spaceBetween) / 2,
                    r.Height);

            var rect1 = new Rectangle(
                r.Right - (r.Width - spaceBetween) / 2,
                r.Y,
                (r.Width - spaceBetween) / 2,
                r.Height
            );

            g.DrawRectangle(backPen, rect0);
            g.DrawRectangle(backPen, rect1);
            g.DrawRectangle(forePen, rect0);
            g.DrawRectangle(forePen, rect1);
            g.FillRectangle(foreBrush, rect0);
            g.FillRectangle(foreBrush, rect1);
        }

        /// <summary>
        /// Occurs when the buttons are clicked
        /// </summary>
        public event EventHandler PlayPauseClicked;

        /// <summary>
        /// While the controls are shown, a click in the bottom strip raises PlayPauseClicked only
        /// if it lands in the uninflated button cell; a click on the slider does nothing. Any other
        /// click toggles ShowButtons. This control never changes AnimationPlaying itself, so a
        /// handler must set it to flip the icon.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (ShowButtons && ControlsArea().Contains(e.Location))
            {
                int radiusScaled = ScaleInt(THUMBRADIUS_100);
                int widthScaled = 2 * radiusScaled;

                int y = ClientRectangle.Y + ClientRectangle.Height - widthScaled;

                var playButtonRect = new Rectangle(widthScaled, y - radiusScaled, 2 * radiusScaled, 2 * radiusScaled);

                if (playButtonRect.Contains(e.Location))
                {
                    if (PlayPauseClicked != null)
                        PlayPauseClicked(this, EventArgs.Empty);
                }
            }
            else
            {
                ShowButtons = !ShowButtons;
            }
            // The base handler runs last, so MouseClick subscribers see ShowButtons after it has
            // been toggled.
            base.OnMouseClick(e);
        }
    }
}
