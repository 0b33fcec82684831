using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace FTP2Web
{
    /// <summary>
    /// A CAPTCHA picture: the text drawn warped over a noisy background
    /// </summary>
    public class CaptchaImage : IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets the generated picture
        /// </summary>
        public Bitmap Image { get { return image; } }

        #endregion

        #region Constructor

        /// <summary>
        /// Draws the text into a picture of the given size with the given font family
        /// </summary>
        public CaptchaImage(string text, int width, int height, string familyName)
        {
            // a generator of its own for each picture, seeded from the shared one under a lock
            Random random;
            // Random is not thread-safe, so the shared seed source is only touched under this
            // lock. A generator of its own per picture keeps pictures made at the same moment from
            // drawing the same numbers.
            lock (seeds)
            {
                random = new Random(seeds.Next());
            }

            FontFamily family;
            try
            {
                // The constructor throws ArgumentException when no installed family has this name,
                // so the picture falls back to the generic sans-serif family.
                family = new FontFamily(familyName);
            }
            catch (ArgumentException)
            {
                family = FontFamily.GenericSansSerif;
            }

            image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            using (HatchBrush background = new HatchBrush(HatchStyle.SmallConfetti, Color.LightGray, Color.White))
            using (HatchBrush noise = new HatchBrush(HatchStyle.LargeConfetti, Color.LightGray, Color.Silver))
            using (StringFormat format = new StringFormat())
            using (GraphicsPath path = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rect = new Rectangle(0, 0, width, height);
                g.FillRectangle(background, rect);

                // fit the font size to the width, leaving a margin
                float fontSize = height * 0.8F + 1;
                SizeF size;
                // The size is lowered before the first measurement, so the first size tried is 80%
                // of the height. For example, a height of 50 tries 40, 39, and so on, until the
                // text fits in 80% of the width or the size reaches 1.
                do
                {
                    fontSize--;
                    using (Font font = new Font(family, fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        size = g.MeasureString(text, font);
                    }
                }
                while (size.Width > width * 0.8F && fontSize > 1);

                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                path.AddString(text, family, (int)FontStyle.Bold, fontSize, rect, format);

                // warp the text, if any, onto a quadrilateral with random corners (bilinear, by hand:
                // libgdiplus does not implement GraphicsPath.Warp)
                if (path.PointCount > 0)
                {
                    // Each corner moves inward by at most an eighth of the picture. For example, a
                    // width of 200 gives up to 25 px, so the warped text stays inside the picture.
                    float v = 8F;
                    PointF[] q =
                    {
                        new PointF(random.Next(width) / v, random.Next(height) / v),
                        new PointF(width - random.Next(width) / v, random.Next(height) / v),
                        new PointF(random.Next(width) / v, height - random.Next(height) / v),
                        new PointF(width - random.Next(width) / v, height - random.Next(height) / v)
                    };
                    PointF[] points = path.PathPoints;
                    for (int i = 0; i < points.Length; i++)
                    {
                        // The point is scaled to 0..1 across the picture, and the four weights
                        // always sum to 1. A point at (0,0) lands on q[0], and one at
                        // (width,height) lands on q[3].
                        float x = points[i].X / width, y = points[i].Y / height;
                        float a = (1 - x) * (1 - y), b = x * (1 - y), c = (1 - x) * y, d = x * y;
                        points[i] = new PointF(a * q[0].X + b * q[1].X + c * q[2].X + d * q[3].X,
                            a * q[0].Y + b * q[1].Y + c * q[2].Y + d * q[3].Y);
                    }
                    // The original point types are reused, so curves, figure starts and closed
                    // figures keep their shape after the points move.
                    using (GraphicsPath warped = new GraphicsPath(points, path.PathTypes))
                    {
                        g.FillPath(Brushes.DimGray, warped);
                    }
                }

                // light noise spots
                int m = Math.Max(width, height);
                // A 200x50 picture gets 333 spots, each up to 4 px across (m/50). When the larger
                // side is under 50, Next(0) returns 0 and the spots have no size.
                for (int i = 0; i < width * height / 30; i++)
                {
                    g.FillEllipse(noise, random.Next(width), random.Next(height), random.Next(m / 50), random.Next(m / 50));
                }
            }
            family.Dispose();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Releases the picture
        /// </summary>
        public void Dispose()
        {
            // Safe to call more than once; Image returns null afterwards.
            if (image != null)
            {
                image.Dispose();
                image = null;
            }
        }

        #endregion

        #region Data Members

        private static readonly Random seeds = new Random();
        private Bitmap image;

        #endregion
    }
}
