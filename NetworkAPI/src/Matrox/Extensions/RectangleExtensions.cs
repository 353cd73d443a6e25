/*
 * Computes the nine anchor points of a System.Drawing rectangle (its corners, edge middles and
 * centre), its area, and the squared distance between two points, so a caller can compare
 * candidate anchors by nearest distance without taking a square root.
 */
using System.Drawing;

namespace Matrox.Extensions
{
    /// <summary>
    /// Extensions for the corners, edge middles and centre of rectangles, used for snapping
    /// </summary>
    public static class RectangleExtensions
    {
        public static Point GetTopLeft(this Rectangle rectangle)
        {
            return new Point(rectangle.Left, rectangle.Top);
        }

        public static Point GetTopRight(this Rectangle rectangle)
        {
            // Right is Left + Width, the first column past the rectangle, so a rectangle 10 wide
            // at X 0 gives X 10 here.
            return new Point(rectangle.Right, rectangle.Top);
        }

        public static Point GetBottomLeft(this Rectangle rectangle)
        {
            return new Point(rectangle.Left, rectangle.Bottom);
        }

        public static Point GetBottomRight(this Rectangle rectangle)
        {
            return new Point(rectangle.Right, rectangle.Bottom);
        }

        public static Point GetCenterLeft(this Rectangle rectangle)
        {
            // Integer division rounds toward zero: Top 0 and Height 5 give Y 2.
            return new Point(rectangle.Left, rectangle.Top + rectangle.Height / 2);
        }

        public static Point GetCenterRight(this Rectangle rectangle)
        {
            return new Point(rectangle.Right, rectangle.Top + rectangle.Height / 2);
        }

        public static Point GetCenterTop(this Rectangle rectangle)
        {
            return new Point(rectangle.Left + rectangle.Width / 2, rectangle.Top);
        }

        public static Point GetCenterBottom(this Rectangle rectangle)
        {
            return new Point(rectangle.Left + rectangle.Width / 2, rectangle.Bottom);
        }

        public static Point GetCenter(this Rectangle rectangle)
        {
            return new Point(rectangle.Left + rectangle.Width / 2, rectangle.Top + rectangle.Height / 2);
        }

        public static int GetArea(this Rectangle rectangle)
        {
            return rectangle.Width * rectangle.Height;
        }

        /// <summary>
        /// The squared distance between two points
        /// </summary>
        public static int SqrDistance(this Point point, Point other)
        {
            // Ordering by this value gives the same order as the true distance; the sum stays
            // within int while both differences are at most 32767 in size.
            int dx = point.X - other.X;
            int dy = point.Y - other.Y;
            return dx * dx + dy * dy;
        }
    }
}
