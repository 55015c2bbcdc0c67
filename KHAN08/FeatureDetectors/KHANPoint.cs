using System.Drawing;

namespace FeatureDetectors
{
    /// <summary>
    /// A contour pixel and the direction angle found for it along the contour.
    /// </summary>
    public class KHANPoint
    {
        public int X;
        public int Y;
        public double theta = 0;

        public KHANPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public Point ToPoint()
        {
            return new Point(X, Y);
        }

        public Feature ToFeature()
        {
            return new Feature() {
                location = new PointF(X, Y),
                position = new Point(X, Y),
                direction = theta
            };
        }
    }
}
