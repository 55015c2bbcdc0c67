/*
 * Checks the detector base types: writing a results file and the error box when writing fails, the
 * text of a Feature and its conversion from a SURF point, the option and image hashes, drawing
 * features in each style, and the Gaussian kernels. Each test builds a small object or image by
 * hand, calls one method and compares exact text, pixel bounds or sums. The file test reads back
 * what Save wrote under the results folder and then deletes it. The failure test keeps a timer
 * running so that it can close the error window that Save opens.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace FeatureDetectors.Tests
{
    public class CImageTests
    {
        [Fact]
        public void ResultsSaveNamesAndWritesTheFile()
        {
            CDetector detector = new CDetectorFunc();
            ImageProperties props = new ImageProperties { imageID = "NEW", imageDescription = "one" };
            Results results = new Results(detector, props) { imageId = "NEW" };
            Feature feature = new Feature { location = new PointF(3, 4), descriptor = new float[] { 1, 2 } };
            results.features = new[] { feature };
            string folder = Path.Combine(Application.StartupPath, "results");
            Directory.CreateDirectory(folder);

            // Two passes cover the naming rule. With an empty previousImageID the name carries the
            // new imageId "NEW"; otherwise it carries the previous id "OLD". The expected name is
            // KHAN08.img, then that id, then the image and option hashes, then .txt.
            foreach (string previous in new[] { "", "OLD" })
            {
                props.previousImageID = previous;
                // A new Results is built after previousImageID is set, and it keeps the features
                // of the first one.
                results = new Results(detector, props) { imageId = "NEW", features = results.features };
                results.Save();
                string file = Path.Combine(folder, "KHAN08.img." + (previous == "" ? "NEW" : "OLD") + "."
                    + props.GetHash() + "." + detector.options.GetHash() + ".txt");
                string[] lines = File.ReadAllLines(file);
                // The file is deleted before the assertion, so a failed comparison still leaves no
                // file behind for later runs.
                File.Delete(file);
                // The expected lines are a header with the name, a 0 and the feature count 1; the
                // IMG and OPT lines with the id and the text of props and options in braces; then
                // the feature line, which is location, direction, scale and magnitude (all 0)
                // followed by the descriptor joined by semicolons.
                Assert.Equal(new[] {
                    "KHAN08\t0\t1",
                    "IMG:\tNEW\t{" + props + "}",
                    "OPT:\tNEW\t{" + detector.options + "}",
                    "{X=3, Y=4}\t0\t0\t0\t1;2" }, lines);
            }
        }

        [Fact]
        public void ResultsSaveFailureShowsTheMessageBox()
        {
            // The test expects Save on these default-built results to fail and show an error
            // window.
            Results results = new Results(new CDetectorFunc(), new ImageProperties());
            string caption = null;
            // Save does not return while the error window is open. The timer ticks on the same
            // thread inside that window's message loop, so it is the only way to close the window;
            // without it the test would hang.
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += (sender, e) =>
                {
                    // The open forms are copied with ToArray because closing a form changes
                    // Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                        if (form.Text == "Error results write")
                        {
                            caption = form.Text;
                            form.Close();
                        }
                };
                timer.Start();
                results.Save();
            }
            // The caption stays null unless the timer found and closed the error window.
            Assert.Equal("Error results write", caption);
        }

        [Fact]
        public void FeatureToStringEndsWithItsDescriptor()
        {
            Feature feature = new Feature { location = new PointF(1, 2), direction = 3, scale = 4, magnitude = 5 };
            // With no descriptor the line still ends with the tab after the magnitude. Descriptor
            // values are joined by semicolons, with no separator at the end.
            Assert.Equal("{X=1, Y=2}\t3\t4\t5\t", feature.ToString());
            feature.descriptor = new float[] { 6, 7, 8 };
            Assert.Equal("{X=1, Y=2}\t3\t4\t5\t6;7;8", feature.ToString());
        }

        [Fact]
        public void FeatureFromSurfPointRoundsItsPlaceAndTurnsDegreesToRadians()
        {
            // The place (10.5, 3.4) is expected to become the position (10, 3). The filter size 15
            // becomes the magnitude, and dir 90 degrees becomes π/2 radians, checked to 6 places.
            Feature feature = new Feature(new SURFFeature { Point = new MCvSURFPoint { pt = new PointF(10.5f, 3.4f), size = 15, dir = 90 } });
            Assert.Equal(new Point(10, 3), feature.position);
            Assert.Equal(15, feature.magnitude);
            Assert.Equal(Math.PI / 2, feature.direction, 6);
        }

        [Fact]
        public void HashesAndImageIdFollowTheValues()
        {
            CDetectorOptions a = new KHANOptions(), b = new KHANOptions();
            Assert.Equal(a.GetHash(), b.GetHash());
            ((KHANOptions)b).z = 11;
            Assert.NotEqual(a.GetHash(), b.GetHash());

            Image<Gray, byte> image = Pictures.Shapes(), same = image.Clone();
            ImageProperties props = new ImageProperties();
            // The call with true returns a 32-character id but leaves props.imageID empty; the
            // one-argument call below stores the id.
            string id = props.GenerateImageId(image, true);
            Assert.Equal("", props.imageID);
            Assert.Equal(32, id.Length);
            Assert.Equal(id, props.GenerateImageId(same));
            Assert.Equal(id, props.imageID);
            // A clone with the same pixels gives the same id, and changing a single pixel changes
            // it.
            same.Data[5, 5, 0] = 1;
            Assert.NotEqual(id, props.GenerateImageId(same));
        }

        /// <summary>
        /// Each row gives the expected bounding box of the pixels drawn for one feature at (20,
        /// 20), and says whether (20, 15) is drawn. For example, CIRCLE spans 10 to 30 on both
        /// axes, ten pixels each way, while ARROW spans only x 20 to 30 and y 16 to 24.
        /// </summary>
        [Theory]
        [InlineData(DrawType.DOT, 15, 15, 25, 25, true)]
        [InlineData(DrawType.CIRCLE, 10, 10, 30, 30, false)]
        [InlineData(DrawType.ARROW, 20, 16, 30, 24, false)]
        [InlineData(DrawType.CROSS, 10, 10, 30, 30, true)]
        public void DrawFeaturesDrawsEachStyle(DrawType style, int left, int top, int right, int bottom, bool above)
        {
            Image<Bgr, byte> image = new Image<Bgr, byte>(40, 40);
            new CDetector().DrawFeatures(image, new[] { new Feature { location = new PointF(20, 20), magnitude = 10, scale = 10 } }, style);
            // Drawn pixels are those whose third channel, red in Bgr order, is not 0.
            var drawn = (from y in Enumerable.Range(0, 40) from x in Enumerable.Range(0, 40) where image.Data[y, x, 2] != 0 select new Point(x, y)).ToArray();
            Assert.Equal(new[] { left, top, right, bottom }, new[] { drawn.Min(p => p.X), drawn.Min(p => p.Y), drawn.Max(p => p.X), drawn.Max(p => p.Y) });
            // Five pixels above the point: on the DOT ring and the CROSS stroke only.
            Assert.Equal(above, image.Data[15, 20, 2] != 0);
        }

        [Fact]
        public void DrawFeaturesSquareAndNullDrawNothing()
        {
            Image<Bgr, byte> image = new Image<Bgr, byte>(40, 40);
            // The SQUARE style and a null feature array are both expected to leave every byte at
            // 0.
            new CDetector().DrawFeatures(image, new[] { new Feature { location = new PointF(20, 20), magnitude = 10 } }, DrawType.SQUARE);
            new CDetector().DrawFeatures(image, null);
            Assert.All(image.Data.Cast<byte>(), value => Assert.Equal(0, value));
        }

        /// <summary>
        /// Sigma 0.5 gives 3 taps, 2 gives 5 and 2.5 gives 7. Every length is odd, so the middle
        /// tap falls on the bright pixel.
        /// </summary>
        [Theory]
        [InlineData(2, 5)]
        [InlineData(2.5, 7)]
        [InlineData(0.5, 3)]
        public void GaussianKernelsAreOddAndAddUpToOne(double sigma, int length)
        {
            // Convolving a single bright pixel draws the kernel around it.
            Image<Gray, float> impulse = new Image<Gray, float>(15, 15);
            impulse.Data[7, 7, 0] = 1;
            CDetector detector = new CDetector();
            foreach (var kernel in new[] { detector.GaussianKernel1D(sigma), detector.GaussianKernel2D(sigma) })
            {
                Image<Gray, float> result = impulse.Convolution(kernel);
                // These are the rows that hold any positive value. Their count is the kernel
                // length, and the middle one must be row 7.
                var rows = Enumerable.Range(0, 15).Where(r => Enumerable.Range(0, 15).Any(c => result.Data[r, c, 0] > 0)).ToArray();
                Assert.Equal(length, rows.Length);
                Assert.Equal(7, rows[length / 2]);
                // A sum of 1, to 4 places, shows that the kernel is normalised. The 15 x 15 image
                // leaves room for 7 taps around row 7, so nothing is cut off.
                Assert.Equal(1, result.Data.Cast<float>().Sum(), 4);
            }
        }
    }
}
