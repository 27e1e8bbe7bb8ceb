using System;

namespace AI.Common
{
    /// <summary>
    /// A point in pixels.
    /// </summary>
    public struct Point2D
    {
        public int X { get; set; }
        public int Y { get; set; }

        public Point2D(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// The points of one outline, in order.
    /// </summary>
    public class ContourPoints
    {
        public Point2D[] Points { get; set; }

        public ContourPoints(Point2D[] points)
        {
            Points = points;
        }
    }

    /// <summary>
    /// A region given by its outlines.
    /// </summary>
    public interface IContour
    {
        /// <summary>
        /// The outer outlines of the region.
        /// </summary>
        ContourPoints[] OuterContours { get; }
        /// <summary>
        /// The external outlines of the region.
        /// </summary>
        ContourPoints[] ExternalContours { get; }
        /// <summary>
        /// All outlines of the region.
        /// </summary>
        ContourPoints[] Contours { get; }
        /// <summary>
        /// The bounding box of the outlines.
        /// </summary>
        Rect BoundingBox { get; }
    }

    /// <summary>
    /// A region of one outline: its outer, external and only contour are the same.
    /// </summary>
    public class SimpleContour : IContour
    {
        private readonly ContourPoints[] _contours;

        public ContourPoints[] OuterContours { get { return _contours; } }
        public ContourPoints[] ExternalContours { get { return _contours; } }
        public ContourPoints[] Contours { get { return _contours; } }

        /// <summary>
        /// The bounding box of the outline's current points.
        /// </summary>
        public Rect BoundingBox
        {
            get
            {
                Point2D[] points = _contours[0].Points;
                if (points.Length == 0)
                {
                    return new Rect();
                }
                int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
                foreach (var point in points)
                {
                    left = Math.Min(left, point.X);
                    top = Math.Min(top, point.Y);
                    right = Math.Max(right, point.X);
                    bottom = Math.Max(bottom, point.Y);
                }
                return new Rect(left, top, right - left, bottom - top);
            }
        }

        /// <summary>
        /// Constructor of SimpleContour.
        /// </summary>
        public SimpleContour(ContourPoints contour)
        {
            _contours = new ContourPoints[] { contour };
        }
    }
}
