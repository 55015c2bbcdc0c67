/*
 * Checks the SURF plug-in and CDetector.GenerateDestriptors on drawn images. Three bright discs
 * must give points near their centres, each with a unit-length descriptor of 64 values, or 128
 * when extended is set. A step edge checks that a feature's direction turns the descriptor axes.
 * Options are changed by setting their public fields through reflection.
 */
using System;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace FeatureDetectors.Tests
{
    public class SurfTests
    {
        /// <summary>
        /// Each entry is a disc centre as {x, y}.
        /// </summary>
        static readonly int[][] Blobs = { new[] { 40, 40 }, new[] { 110, 50 }, new[] { 70, 95 } };

        // Bright discs of radius 6 on black.
        static Image<Gray, byte> BlobPicture()
        {
            Image<Gray, byte> image = new Image<Gray, byte>(160, 130);
            foreach (int[] b in Blobs)
                for (int r = b[1] - 6; r <= b[1] + 6; r++)
                    for (int c = b[0] - 6; c <= b[0] + 6; c++)
                        if ((r - b[1]) * (r - b[1]) + (c - b[0]) * (c - b[0]) <= 36)
                            image.Data[r, c, 0] = 255;
            return image;
        }

        [Fact]
        public void FindsPointsNearTheBlobsWithDescriptors()
        {
            CDetector surf = Pictures.Load("SURF.dll");
            Feature[] features = surf.GetFeatures(BlobPicture());
            Assert.NotEmpty(features);
            // Each point must lie within 8 pixels, on both axes, of some disc centre.
            Assert.All(features, f => Assert.Contains(Blobs, b => Math.Abs(f.location.X - b[0]) <= 8 && Math.Abs(f.location.Y - b[1]) <= 8));
            Assert.All(features, f => Assert.Equal(64, f.descriptor.Length));
            // The squared values must add up to 1 (to 3 places), so the descriptor has unit
            // length.
            Assert.All(features, f => Assert.Equal(1, f.descriptor.Sum(v => v * v), 3));

            surf.options.GetType().GetField("extended").SetValue(surf.options, 1);
            Assert.All(surf.GetFeatures(BlobPicture()), f => Assert.Equal(128, f.descriptor.Length));
            // A higher threshold must keep fewer points than the first run, which used the
            // default.
            surf.options.GetType().GetField("hessianThreshold").SetValue(surf.options, 20000.0);
            Assert.True(surf.GetFeatures(BlobPicture()).Length < features.Length);
        }

        [Fact]
        public void GenerateDestriptorsFillsEachFeature()
        {
            CDetector detector = new CDetector();
            Feature[] features = { new Feature { location = new System.Drawing.PointF(34, 40) }, new Feature { location = new System.Drawing.PointF(110, 44), direction = 1 } };
            detector.GenerateDestriptors(features, BlobPicture());
            Assert.All(features, f => Assert.Equal(64, f.descriptor.Length));
            Assert.NotEqual(features[0].descriptor, features[1].descriptor);
            // An empty feature array must pass without error.
            detector.GenerateDestriptors(new Feature[0], BlobPicture());

            // A vertical step seen a quarter turn round: the responses across it fall on the
            // second axis, the |dv| sums.
            Image<Gray, byte> step = new Image<Gray, byte>(40, 40);
            for (int r = 0; r < 40; r++)
                for (int c = 20; c < 40; c++)
                    step.Data[r, c, 0] = 255;
            Feature turned = new Feature { location = new System.Drawing.PointF(20, 20), direction = Math.PI / 2 };
            detector.GenerateDestriptors(new[] { turned }, step);
            // Index 4i + 3 holds sum |dv| for square i, and 4i + 2 holds sum |du|. With a
            // 90-degree turn Describe sets du = hy and dv = -hx, so the strong horizontal response
            // of a vertical step lands in the |dv| sums.
            Assert.True(Enumerable.Range(0, 16).Sum(i => turned.descriptor[4 * i + 3]) > 10 * Enumerable.Range(0, 16).Sum(i => turned.descriptor[4 * i + 2]));
        }
    }
}
