using System;
using System.IO;
using System.Linq;
using Emgu.CV;
using Emgu.CV.Structure;
using FeatureDetectors;

// Windows Forms under Mono needs one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FeatureDetectors.Tests
{
    /// <summary>
    /// Drawn test pictures, and the plug-ins loaded as the program loads them.
    /// </summary>
    static class Pictures
    {
        public static CDetector Load(string plugin)
        {
            return Program.LoadDetector(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin));
        }

        // A white square and a grey disc on black.
        public static Image<Gray, byte> Shapes()
        {
            Image<Gray, byte> image = new Image<Gray, byte>(160, 120);
            for (int r = 0; r < 120; r++)
                for (int c = 0; c < 160; c++)
                    if (r >= 20 && r < 70 && c >= 20 && c < 70) image.Data[r, c, 0] = 255;
                    else if ((r - 70) * (r - 70) + (c - 115) * (c - 115) <= 25 * 25) image.Data[r, c, 0] = 150;
            return image;
        }

        // True when the 7 x 7 square around the point holds more than one intensity.
        public static bool OnOutline(Image<Gray, byte> image, System.Drawing.PointF p)
        {
            var values = from r in Enumerable.Range((int)p.Y - 3, 7)
                         from c in Enumerable.Range((int)p.X - 3, 7)
                         where r >= 0 && c >= 0 && r < image.Height && c < image.Width
                         select image.Data[r, c, 0];
            return values.Distinct().Count() > 1;
        }
    }
}
