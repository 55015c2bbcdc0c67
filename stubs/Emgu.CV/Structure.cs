// Stand-in for Emgu CV 2.x: colours, shapes, key points, SURF parameters and enums, with only
// the members that the program and its detectors call.
using System.Drawing;
using Emgu.CV.Features2D;
using Emgu.CV.Util;

namespace Emgu.CV.Structure
{
    public struct Gray
    {
        internal double intensity;

        public Gray(double intensity)
        {
            this.intensity = intensity;
        }
    }

    public struct Bgr
    {
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public double Blue { get; private set; }
        public double Green { get; private set; }
        public double Red { get; private set; }
    }

    public struct CircleF
    {
        internal PointF center;
        internal float radius;

        public CircleF(PointF center, float radius)
        {
            this.center = center;
            this.radius = radius;
        }
    }

    public struct LineSegment2DF
    {
        internal PointF p1, p2;

        public LineSegment2DF(PointF p1, PointF p2)
        {
            this.p1 = p1;
            this.p2 = p2;
        }
    }

    public struct LineSegment2D
    {
        internal Point p1, p2;

        public LineSegment2D(Point p1, Point p2)
        {
            this.p1 = p1;
            this.p2 = p2;
        }
    }

    /// <summary>
    /// A point to describe: Size is a SURF filter size, Angle in degrees.
    /// </summary>
    public struct MKeyPoint
    {
        public PointF Point;
        public float Size;
        public float Angle;
        public int Octave;
    }

    /// <summary>
    /// A SURF point: pt, filter size, and dir in degrees.
    /// </summary>
    public struct MCvSURFPoint
    {
        public PointF pt;
        public int size;
        public float dir;
    }

    public class SURFFeature
    {
        public MCvSURFPoint Point;
        public float[] Descriptor;
    }

    /// <summary>
    /// Descriptors have 64 values, or 128 when extended is not 0.
    /// </summary>
    public struct MCvSURFParams
    {
        public int extended;
        public double hessianThreshold;
        public int nOctaves;
        public int nOctaveLayers;

        /// <summary>
        /// One feature per key point, in the same order; a key point on a 0 pixel of the mask gets
        /// no descriptor, and a null mask means every key point.
        /// </summary>
        public ImageFeature[] ComputeDescriptors(Image<Gray, byte> image, Image<Gray, byte> mask, MKeyPoint[] keyPoints)
        {
            double[,] sum = image.Integral();
            ImageFeature[] features = new ImageFeature[keyPoints.Length];
            for (int i = 0; i < keyPoints.Length; i++)
            {
                MKeyPoint k = keyPoints[i];
                if (mask == null || mask.Data[(int)k.Point.Y, (int)k.Point.X, 0] != 0)
                    features[i].Descriptor = Surf.Describe(sum, k.Point, k.Size, k.Angle, extended != 0);
            }
            return features;
        }
    }
}

namespace Emgu.CV.Features2D
{
    public struct ImageFeature
    {
        public float[] Descriptor;
    }
}

namespace Emgu.CV.CvEnum
{
    public enum CV_ELEMENT_SHAPE
    {
        CV_SHAPE_RECT = 0
    }

    public enum CV_MORPH_OP
    {
        CV_MOP_OPEN = 2,
        CV_MOP_CLOSE = 3,
        CV_MOP_GRADIENT = 4
    }
}
