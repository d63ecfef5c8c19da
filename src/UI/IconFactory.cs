/*
 * Renders the tray icon in memory with GDI+. A drawing routine lays its coordinates out on a
 * 64-unit grid, scales them to a transparent 32×32 bitmap, and the bitmap is turned into an Icon.
 * The native handle made from the bitmap is released right after a managed clone is taken, so the
 * caller only has to dispose the returned Icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using DrawingColor = System.Drawing.Color;

namespace Metric.UI
{
    internal static class IconFactory
    {
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool NativeDestroyIcon(IntPtr handle);

        /// <summary>Tray icon: three rising gradient bars with a trend line drawn in the brand gradient and white.</summary>
        public static System.Drawing.Icon CreateTrayIcon()
        {
            using var bitmap = new Bitmap(32, 32);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(DrawingColor.Transparent);

                // Passing 32 makes the scale factor 0.5, so every 64-grid coordinate below is
                // halved.
                DrawMark(g, 32);
            }

            var hIcon = bitmap.GetHicon();
            try
            {
                using var icon = Icon.FromHandle(hIcon);
                // Icon.FromHandle does not take ownership of the handle, so a clone is returned;
                // the finally block can then destroy the handle and leave the result usable.
                return (Icon)icon.Clone();
            }
            finally
            {
                NativeDestroyIcon(hIcon);
            }
        }

        // Rounded gradient bars + a gradient rise and a white fall.
        private static void DrawMark(Graphics g, int size)
        {
            // Design units sit on a 64×64 canvas, and s maps them to pixels, e.g. 0.5 for the
            // 32-pixel tray bitmap.
            double s = size / 64.0;
            var blue = DrawingColor.FromArgb(Branding.Blue.R, Branding.Blue.G, Branding.Blue.B);
            var purple = DrawingColor.FromArgb(Branding.Purple.R, Branding.Purple.G, Branding.Purple.B);
            using var gradient = new LinearGradientBrush(new Rectangle(0, 0, size, size), purple, blue, LinearGradientMode.Vertical); // top purple → bottom blue
            // Rounded bars.
            foreach (var (x, top) in new[] { (7d, 40d), (16d, 30d), (25d, 20d) })
            {
                // Every bar ends at design y 56 and is 6 units wide. At s = 0.5 the first bar
                // becomes x 3, y 20, 3×8 pixels with radius 1; Math.Max keeps at least a 1-pixel
                // radius at smaller sizes.
                g.FillRoundedRect(gradient, (int)(x * s), (int)(top * s), (int)(6 * s), (int)((56 - top) * s), Math.Max(1, (int)(3 * s)));
            }
            float thickness = (float)(7 * s);
            using var trend = MakePen(gradient, thickness);
            using var peak = MakePen(Brushes.White, thickness);
            g.DrawLines(trend, Scale(s, (29, 56), (35, 16), (43, 33)));   // rise (gradient)
            // Starts at the rise's end point (43, 33) so the two polylines meet, and the round
            // caps cover the seam.
            g.DrawLines(peak, Scale(s, (43, 33), (51, 16), (58, 56)));    // fall (white)
        }

        private static Pen MakePen(Brush brush, float thickness) =>
            new Pen(brush, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

        private static PointF[] Scale(double s, params (double X, double Y)[] pts)
        {
            var points = new PointF[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                points[i] = new PointF((float)(pts[i].X * s), (float)(pts[i].Y * s));
            }

            return points;
        }

        /// <summary>
        /// Four corner arcs of diameter 2r are added clockwise from the top-left. GraphicsPath
        /// joins consecutive arcs with straight edges, and CloseFigure adds the left edge.
        /// </summary>
        private static void FillRoundedRect(this Graphics g, Brush brush, int x, int y, int w, int h, int r)
        {
            using var path = new GraphicsPath();
            path.AddArc(x, y, r * 2, r * 2, 180, 90);
            path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
            path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
            path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
            path.CloseFigure();
            g.FillPath(brush, path);
        }
    }
}
