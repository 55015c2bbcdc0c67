// Stand-in for Emgu CV 2.x: a compact fast-Hessian SURF on the 0-255 intensities, behind
// Image.ExtractSURF and MCvSURFParams.ComputeDescriptors.
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV.Structure;

namespace Emgu.CV.Util
{
    internal static class Surf
    {
        /// <summary>
        /// Points where the Hessian determinant is above the threshold and above its 26
        /// neighbours in place and scale. Octave o has nOctaveLayers + 2 filter sizes
        /// 3 * (2^(o+1) * (k+1) + 1), i.e. 9, 15, 21, 27... in the first, sampled every 2^o pixels.
        /// </summary>
        internal static SURFFeature[] Extract(double[,] sum, MCvSURFParams param)
        {
            int height = sum.GetLength(0) - 1, width = sum.GetLength(1) - 1;
            List<SURFFeature> features = new List<SURFFeature>();
            for (int o = 0; o < param.nOctaves; o++)
            {
                int step = 1 << o, rows = height / step, cols = width / step, layers = param.nOctaveLayers + 2;
                int[] sizes = new int[layers];
                double[][,] det = new double[layers][,];
                for (int k = 0; k < layers; k++)
                {
                    sizes[k] = 3 * ((1 << (o + 1)) * (k + 1) + 1);
                    det[k] = new double[rows, cols];
                    for (int i = 0; i < rows; i++)
                        for (int j = 0; j < cols; j++)
                            if (Fits(i * step, j * step, sizes[k], height, width))
                                det[k][i, j] = Hessian(sum, i * step, j * step, sizes[k]);
                }
                for (int k = 1; k < layers - 1; k++)
                    for (int i = 1; i < rows - 1; i++)
                        for (int j = 1; j < cols - 1; j++)
                            if (det[k][i, j] > param.hessianThreshold && Fits(i * step, j * step, sizes[k + 1], height, width)
                                && IsMaximum(det, k, i, j))
                            {
                                PointF pt = new PointF(j * step, i * step);
                                float dir = (float)Orientation(sum, pt, Scale(sizes[k]));
                                features.Add(new SURFFeature
                                {
                                    Point = new MCvSURFPoint { pt = pt, size = sizes[k], dir = dir },
                                    Descriptor = Describe(sum, pt, sizes[k], dir, param.extended != 0)
                                });
                            }
            }
            return features.ToArray();
        }

        // A filter of size 9 stands for the scale 1.2.
        static double Scale(double filterSize)
        {
            return 1.2 * filterSize / 9;
        }

        static bool Fits(int r, int c, int size, int height, int width)
        {
            int margin = size / 2 + 1;
            return r >= margin && c >= margin && r < height - margin && c < width - margin;
        }

        static bool IsMaximum(double[][,] det, int k, int i, int j)
        {
            for (int dk = -1; dk <= 1; dk++)
                for (int di = -1; di <= 1; di++)
                    for (int dj = -1; dj <= 1; dj++)
                        if ((dk != 0 || di != 0 || dj != 0) && det[k + dk][i + di, j + dj] >= det[k][i, j])
                            return false;
            return true;
        }

        /// <summary>
        /// Dxx * Dyy - (0.9 Dxy)^2 of the box filters of the given size, each divided by its area.
        /// </summary>
        static double Hessian(double[,] sum, int r, int c, int size)
        {
            int l = size / 3, b = (size - 1) / 2;
            double area = size * size;
            double dxx = (Box(sum, r - l + 1, c - b, 2 * l - 1, size) - 3 * Box(sum, r - l + 1, c - l / 2, 2 * l - 1, l)) / area;
            double dyy = (Box(sum, r - b, c - l + 1, size, 2 * l - 1) - 3 * Box(sum, r - l / 2, c - l + 1, l, 2 * l - 1)) / area;
            double dxy = (Box(sum, r - l, c + 1, l, l) + Box(sum, r + 1, c - l, l, l)
                        - Box(sum, r - l, c - l, l, l) - Box(sum, r + 1, c + 1, l, l)) / area;
            return dxx * dyy - 0.81 * dxy * dxy;
        }

        /// <summary>
        /// Sum of rows top to top + rows - 1 and columns left to left + cols - 1, clipped to the
        /// image.
        /// </summary>
        static double Box(double[,] sum, int top, int left, int rows, int cols)
        {
            int maxR = sum.GetLength(0) - 1, maxC = sum.GetLength(1) - 1;
            int r0 = Math.Max(0, Math.Min(maxR, top)), r1 = Math.Max(0, Math.Min(maxR, top + rows));
            int c0 = Math.Max(0, Math.Min(maxC, left)), c1 = Math.Max(0, Math.Min(maxC, left + cols));
            return sum[r1, c1] - sum[r0, c1] - sum[r1, c0] + sum[r0, c0];
        }

        // Haar wavelets of the given (even) side: right half less left half, lower less upper.
        static double HaarX(double[,] sum, int r, int c, int side)
        {
            return Box(sum, r - side / 2, c, side, side / 2) - Box(sum, r - side / 2, c - side / 2, side, side / 2);
        }

        static double HaarY(double[,] sum, int r, int c, int side)
        {
            return Box(sum, r, c - side / 2, side / 2, side) - Box(sum, r - side / 2, c - side / 2, side / 2, side);
        }

        /// <summary>
        /// Degrees of the largest sum of Gaussian-weighted Haar responses (side 4s, within 6s of
        /// the point) that a window of 60 degrees holds.
        /// </summary>
        static double Orientation(double[,] sum, PointF pt, double s)
        {
            int side = 2 * Math.Max(1, (int)Math.Round(2 * s));
            List<double[]> responses = new List<double[]>();
            for (int i = -6; i <= 6; i++)
                for (int j = -6; j <= 6; j++)
                    if (i * i + j * j < 36)
                    {
                        int r = (int)Math.Round(pt.Y + i * s), c = (int)Math.Round(pt.X + j * s);
                        double w = Math.Exp(-(i * i + j * j) / (2 * 2.5 * 2.5));
                        double x = w * HaarX(sum, r, c, side), y = w * HaarY(sum, r, c, side);
                        responses.Add(new double[] { x, y, Math.Atan2(y, x) });
                    }
            double best = -1, dir = 0;
            for (double a = 0; a < 2 * Math.PI; a += 0.15)
            {
                double x = 0, y = 0;
                foreach (double[] h in responses)
                    if ((h[2] - a + 4 * Math.PI) % (2 * Math.PI) < Math.PI / 3)
                    {
                        x += h[0];
                        y += h[1];
                    }
                if (x * x + y * y > best)
                {
                    best = x * x + y * y;
                    dir = Math.Atan2(y, x);
                }
            }
            return (dir * 180 / Math.PI + 360) % 360;
        }

        /// <summary>
        /// The descriptor of a point with its filter size and direction in degrees: 20s x 20s
        /// turned by the direction, 4 x 4 squares of 5 x 5 samples of Haar responses (side 2s)
        /// weighted by a Gaussian of 3.3s. Each square adds sum du, sum dv, sum |du|, sum |dv|;
        /// extended splits the du sums by the sign of dv and the dv sums by the sign of du. Scaled
        /// to unit length.
        /// </summary>
        internal static float[] Describe(double[,] sum, PointF pt, double filterSize, double angle, bool extended)
        {
            double s = Scale(filterSize), cos = Math.Cos(angle * Math.PI / 180), sin = Math.Sin(angle * Math.PI / 180);
            int side = 2 * Math.Max(1, (int)Math.Round(s)), n = extended ? 8 : 4;
            double[] d = new double[16 * n];
            for (int u = -10; u < 10; u++)
                for (int v = -10; v < 10; v++)
                {
                    double fu = u + 0.5, fv = v + 0.5, w = Math.Exp(-(fu * fu + fv * fv) / (2 * 3.3 * 3.3));
                    int r = (int)Math.Round(pt.Y + s * (fu * sin + fv * cos)), c = (int)Math.Round(pt.X + s * (fu * cos - fv * sin));
                    double hx = HaarX(sum, r, c, side), hy = HaarY(sum, r, c, side);
                    double du = w * (hx * cos + hy * sin), dv = w * (hy * cos - hx * sin);
                    int cell = ((v + 10) / 5 * 4 + (u + 10) / 5) * n;
                    if (!extended)
                    {
                        d[cell] += du;
                        d[cell + 1] += dv;
                        d[cell + 2] += Math.Abs(du);
                        d[cell + 3] += Math.Abs(dv);
                    }
                    else
                    {
                        int i = cell + (dv < 0 ? 0 : 2), j = cell + (du < 0 ? 4 : 6);
                        d[i] += du;
                        d[i + 1] += Math.Abs(du);
                        d[j] += dv;
                        d[j + 1] += Math.Abs(dv);
                    }
                }
            double length = 0;
            foreach (double x in d)
                length += x * x;
            length = Math.Sqrt(length);
            float[] descriptor = new float[d.Length];
            for (int i = 0; i < d.Length; i++)
                descriptor[i] = length > 0 ? (float)(d[i] / length) : 0;
            return descriptor;
        }
    }
}
