/*
 * Checks the KHAN08 detector, CDetectorFunc: points found on drawn shapes and on a fading corner,
 * one debug window per stage, the plot helpers, the tridiagonal and spline maths, peak finding,
 * local extrema, and how edges are joined and dropped. One test loads the plug-in the way the
 * program does. The others build CDetectorFunc directly and set its public fields (edges,
 * activeEdges, pointIndexer) so that a single stage runs on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace FeatureDetectors.Tests
{
    public class Khan08Tests
    {
        [Fact]
        public void FindsPointsOnTheShapesOutlines()
        {
            Image<Gray, byte> image = Pictures.Shapes();
            Feature[] features = Pictures.Load("KHAN08.dll").GetFeatures(image);
            Assert.NotEmpty(features);
            // OnOutline needs more than one intensity within 3 pixels, so each feature must lie on
            // a border of the square or the disc.
            Assert.All(features, f => Assert.True(Pictures.OnOutline(image, f.location), f.ToString()));

            // A bright corner whose border fades over ten pixels down and to the right still gives
            // its edge.
            Image<Gray, byte> corner = new Image<Gray, byte>(80, 80);
            // The value is 20 * (60 - r - c), clamped to 0..200. It is 200 where r + c <= 50 and 0
            // where r + c >= 60; for example r + c = 55 gives 100.
            for (int r = 0; r < 80; r++)
                for (int c = 0; c < 80; c++)
                    corner.Data[r, c, 0] = (byte)Math.Min(200, Math.Max(0, 20 * (60 - r - c)));
            CDetectorFunc khan = new CDetectorFunc();
            khan.GetFeatures(corner);
            // The ten-pixel ramp is expected to give exactly one active edge.
            Assert.Single(khan.activeEdges);
        }

        [Fact]
        public void DebugOptionsOpenAWindowForEachStage()
        {
            CDetectorFunc khan = new CDetectorFunc();
            KHANOptions options = (KHANOptions)khan.options;
            options.showGradientImage = options.showEdges = options.showEdgeSegments = true;
            // Forms already open are recorded so that only the windows opened by this run are
            // counted.
            Form[] before = Application.OpenForms.Cast<Form>().ToArray();
            khan.GetFeatures(Pictures.Shapes());
            ImageForm[] opened = Application.OpenForms.OfType<ImageForm>().Except(before).Cast<ImageForm>().ToArray();
            Assert.Equal(3, opened.Length);
            // Each stage window shows an image of the 160 x 120 input's size.
            Assert.All(opened, form => Assert.Equal(new Size(160, 120), form.PicBox.Image.Size));
            // The windows are closed so that later tests do not find them among the open forms.
            foreach (ImageForm form in opened)
                form.Close();
        }

        [Fact]
        public void PlotHelpersDrawIntoTheWindowsImage()
        {
            CDetectorFunc khan = new CDetectorFunc();
            using (ImageForm form = new ImageForm(new Image<Bgr, byte>(40, 160), "plot"))
            {
                khan.ClearScreen(form);
                khan.ShowPoints(new[] { 0, 2 }, new float[] { 1, 0, 1 }, form, new Bgr(0, 0, 255));
                Image<Bgr, byte> plot = (Image<Bgr, byte>)form.PicBox.Image;
                // Points (0, 100) and (10, 100): the line between them is red, the rest white.
                Assert.Equal(new byte[] { 0, 0, 255 }, new[] { plot.Data[100, 5, 0], plot.Data[100, 5, 1], plot.Data[100, 5, 2] });
                // A pixel off the line keeps the white that ClearScreen put there.
                Assert.Equal(255, plot.Data[120, 5, 0]);
                Image<Gray, byte> gray = new Image<Gray, byte>(10, 10);
                khan.ShowImageInWindow(form, gray);
                // Assert.Same requires that the window shows the very same image object, not a
                // copy.
                Assert.Same(gray, form.PicBox.Image);
            }
        }

        [Fact]
        public void SplineRules()
        {
            CDetectorFunc khan = new CDetectorFunc();
            // [2 1 0; 1 2 1; 0 1 2] x = [4 8 8] gives x = [1 2 3].
            float[] x = khan.TridiagonalSolve(new float[] { 1, 1 }, new float[] { 2, 2, 2 }, new float[] { 1, 1 }, new float[] { 4, 8, 8 });
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, x.Select(v => Math.Round(v, 4)));
            float[] nodes = { 0, 1, 3, 4 }, values = { 0, 2, -1, 1 };
            // Evaluating the spline at its own nodes must give back the node values, so it
            // interpolates rather than smooths.
            float[] atNodes = khan.Spline(nodes, values, nodes);
            for (int i = 0; i < nodes.Length; i++)
                Assert.Equal(values[i], atNodes[i], 4);
            // Both ends and one peak are too few extrema for the envelopes.
            Assert.Null(khan.GetPeaks(new float[] { 0, 1, 3, 2 }));
            // An alternating signal yields a result of four arrays.
            Assert.Equal(4, khan.GetPeaks(new float[] { 0, 2, 0, 2, 0, 2 }).Length);
            // Falling first, the signal starts at a maximum: maxima 0, 4, 8; minima 2, 6 between
            // the padded ends.
            float[][] peaks = khan.GetPeaks(new float[] { 3, 1, 0, 1, 3, 1, 0, 1, 3 });
            Assert.Equal(new float[] { 3, 3, 3 }, peaks[1]);
            Assert.Equal(new float[] { 0, 2, 6, 8 }, peaks[2]);
        }

        [Fact]
        public void IsLocalExtremumOfTheNeighbourhood()
        {
            CDetectorFunc khan = new CDetectorFunc();
            Image<Gray, byte> image = new Image<Gray, byte>(3, 3);
            // A 9 surrounded by zeros counts as an extremum.
            image.Data[1, 1, 0] = 9;
            Assert.True(khan.IsLocalExtremum(new Point(1, 1), image));
            // A neighbour of 20 leaves the 9 neither the largest nor the smallest value, so it is
            // no longer an extremum.
            image.Data[0, 0, 0] = 20;
            Assert.False(khan.IsLocalExtremum(new Point(1, 1), image));
        }

        /// <summary>
        /// Returns the points of row y from from to to inclusive, which is to - from + 1 points;
        /// Line(1, 1, 5) has 5.
        /// </summary>
        static List<KHANPoint> Line(int y, int from, int to)
        {
            return Enumerable.Range(from, to - from + 1).Select(x => new KHANPoint(x, y)).ToList();
        }

        [Fact]
        public void EdgesJoinWithinJoinDistanceAndShortOnesAreDropped()
        {
            CDetectorFunc khan = new CDetectorFunc();
            // Entry 0 is null and is not listed in activeEdges. The gap between edge 1 (ending at
            // x 5) and edge 2 (starting at x 7) is small, while edge 3 lies 14 rows away.
            khan.edges = new List<List<KHANPoint>> { null, Line(1, 1, 5), Line(1, 7, 10), Line(15, 1, 10) };
            khan.activeEdges = new HashSet<int> { 1, 2, 3 };
            khan.pointIndexer = new int[20, 20];
            khan.JoinLineSegments();
            // Edge 2 is merged into edge 1, which grows to 5 + 4 = 9 points and leaves the active
            // set. Edge 3 stays.
            Assert.Equal(new[] { 1, 3 }, khan.activeEdges.OrderBy(i => i));
            Assert.Equal(9, khan.edges[1].Count);

            // N = 10: the 5-pixel line goes, the 12-pixel one stays.
            Image<Gray, byte> image = new Image<Gray, byte>(20, 20);
            foreach (KHANPoint p in Line(3, 2, 13).Concat(Line(12, 2, 6)))
                image.Data[p.Y, p.X, 0] = 255;
            khan.BuildEdgeSegments(image);
            Assert.Equal(12, khan.activeEdges.Select(i => khan.edges[i].Count).Single());
            // Pixel (4, 12) lies on the dropped 5-pixel line, so BuildEdgeSegments is expected to
            // clear that line in the image as well.
            Assert.Equal(0, image.Data[12, 4, 0]);
        }
    }
}
