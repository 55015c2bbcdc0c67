using System;
using System.Reflection;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;

namespace FeatureDetectors
{
    public static class Program
    {
        /// <summary>
        /// FeatureDetectors.exe &lt;detector plug-in .dll&gt; &lt;image file&gt; opens the main window
        /// for that detector and picture.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: FeatureDetectors.exe <detector plug-in .dll> <image file>");
                return;
            }
            CDetector detector = LoadDetector(args[0]);
            Image<Gray, byte> image = new Image<Gray, byte>(args[1]);
            Application.EnableVisualStyles();
            Application.Run(new MainForm(detector, image, System.IO.Path.GetFileName(args[1])));
        }

        /// <summary>
        /// Each plug-in is its own assembly, whose detector class is FeatureDetectors.CDetectorFunc.
        /// </summary>
        public static CDetector LoadDetector(string path)
        {
            return (CDetector)Assembly.LoadFrom(path).CreateInstance("FeatureDetectors.CDetectorFunc");
        }
    }
}
