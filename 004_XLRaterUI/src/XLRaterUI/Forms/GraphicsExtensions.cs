/*
 * Fills or outlines a rectangle with rounded corners; both methods build the shape through one
 * shared path helper and dispose the path after each draw.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace XLRaterUI.Forms
{
    public static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle rect, int radius)
        {
            using (var path = RoundedPath(rect, radius))
                g.FillPath(brush, path);
        }

        public static void DrawRoundedRectangle(this Graphics g, Pen pen, Rectangle rect, int radius)
        {
            using (var path = RoundedPath(rect, radius))
                g.DrawPath(pen, path);
        }

        /// <summary>
        /// Adds four rad-by-rad quarter arcs clockwise from the top-left corner, and the arc joins
        /// plus CloseFigure supply the straight edges. For a 100x40 rectangle at 0,0 with rad 10,
        /// the top-right arc starts at x 90.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle r, int rad)
        {
            var p = new GraphicsPath();
            p.AddArc(r.X, r.Y, rad, rad, 180, 90);
            p.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
            p.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
            p.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
            p.CloseFigure();
            return p;
        }
    }
}
