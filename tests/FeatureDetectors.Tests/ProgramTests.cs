/*
 * Runs the program end to end: usage text when there are no arguments, and a full detect run
 * through MainForm that writes a results file and shows the points. It also checks that
 * OptionFields edits and resets the fields of a detector's own options object. The detect test
 * finds its output by file name in the results folder under the application's startup path.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;
using Xunit;

namespace FeatureDetectors.Tests
{
    public class ProgramTests
    {
        static string ResultsFolder = Path.Combine(Application.StartupPath, "results");

        [Fact]
        public void StartWithoutArgumentsPrintsUsage()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Console output is restored in finally, so a Main that throws cannot leave later
            // tests writing into this StringWriter.
            Console.SetOut(output);
            try { Program.Main(new string[0]); }
            finally { Console.SetOut(console); }
            Assert.StartsWith("usage: FeatureDetectors.exe", output.ToString());
        }

        [Fact]
        public void DetectWritesResultsFileAndShowsPoints()
        {
            string file = Path.Combine(Path.GetTempPath(), "detect-shapes.png");
            // The picture is saved as PNG and loaded back, so the detector receives the image as
            // it would come from a file.
            Pictures.Shapes().Convert<Bgr, byte>().Bitmap.Save(file);
            Image<Gray, byte> image = new Image<Gray, byte>(file);
            // The id is computed the same way for the file name, so any earlier results for this
            // picture can be matched by prefix.
            string imageId = new ImageProperties().GenerateImageId(image);
            // Earlier files for this id are deleted, so the Single below sees only the file from
            // this run.
            if (Directory.Exists(ResultsFolder))
                foreach (string old in Directory.GetFiles(ResultsFolder, "KHAN08.img." + imageId + ".*"))
                    File.Delete(old);

            using (MainForm form = new MainForm(Pictures.Load("KHAN08.dll"), image, "detect-shapes.png"))
            using (ImageForm shown = form.Detect())
            {
                // Single fails if no file or more than one file matches.
                string[] lines = File.ReadAllLines(Directory.GetFiles(ResultsFolder, "KHAN08.img." + imageId + ".*").Single());
                string[] header = lines[0].Split('\t');
                int count = int.Parse(header[2]);
                Assert.Equal("KHAN08", header[0]);
                Assert.Equal("KHAN08: " + count + " features", shown.Text);
                Assert.True(count > 0);
                Assert.StartsWith("IMG:\t" + imageId + "\t{", lines[1]);
                Assert.Contains("imageDescription:detect-shapes.png", lines[1]);
                Assert.StartsWith("OPT:\t" + imageId + "\t{", lines[2]);
                // After the three header lines there is one line per feature, as many as the count
                // in the header.
                Assert.Equal(count, lines.Length - 3);
                Assert.All(lines.Skip(3), line => Assert.Equal(64, line.Split('\t')[4].Split(';').Length));
                // The shown image must differ from the plain converted input, which shows that
                // points were drawn onto it.
                Assert.NotEqual(image.Convert<Bgr, byte>().Data, ((Image<Bgr, byte>)shown.PicBox.Image).Data);
            }
        }

        [Fact]
        public void OptionFieldsEditAndResetTheDetectorsOwnOptions()
        {
            CDetector khan = new CDetectorFunc();
            System.ComponentModel.PropertyDescriptor wh = new OptionFields(khan.options).GetProperties()["wh"];
            // Null is passed as the component, and the change is still expected to reach
            // khan.options itself.
            wh.SetValue(null, 9);
            Assert.Equal(9, ((KHANOptions)khan.options).wh);
            Assert.True(wh.CanResetValue(null));
            wh.ResetValue(null);
            Assert.Equal(5, ((KHANOptions)khan.options).wh);

            CDetectorOptions surfOptions = Pictures.Load("SURF.dll").options;
            var surf = new OptionFields(surfOptions).GetProperties().Cast<System.ComponentModel.PropertyDescriptor>().ToArray();
            // Only these three names appear; extended, which the SURF tests set through
            // reflection, is not among them.
            Assert.Equal(new[] { "hessianThreshold", "layers", "octaves" }, surf.Select(p => p.Name).OrderBy(n => n));
            Assert.All(surf, p => Assert.Equal("SURF", p.Category));
            // DefaultValue(500) is an int, put back into the double field.
            System.ComponentModel.PropertyDescriptor threshold = surf.Single(p => p.Name == "hessianThreshold");
            threshold.SetValue(null, 900.0);
            threshold.ResetValue(null);
            Assert.Contains("hessianThreshold:500\t", surfOptions.ToString());
        }
    }
}
