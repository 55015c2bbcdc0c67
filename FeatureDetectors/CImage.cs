/*
 * Holds the data model and shared machinery for feature-detector experiments. A CDetector subclass
 * supplies GetFeatures and its options, and each Feature carries a keypoint's position, angle in
 * radians, size and descriptor. GenerateDestriptors fills in descriptors by turning features back
 * into Emgu keypoints and running SURF on them. Results snapshots a detector's options and an
 * image's properties, is timed with Start then Stop, and Save writes a tab-separated text file
 * named from MD5 hashes of those snapshots. ImageProperties and CDetectorOptions both serialise
 * their public fields by reflection, and that text is what gets hashed, so adding a public field
 * changes every hash.
 */
using System;
using System.Linq;
using System.Text;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Emgu.CV.Features2D;

using System.Drawing;

namespace FeatureDetectors {
    public static class ByteArr {
        /// <summary>
        /// Writes each byte as two uppercase hex digits, so a 16-byte MD5 hash becomes a
        /// 32-character string; an empty array gives an empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] arrInput) {
            int i;
            StringBuilder sOutput = new StringBuilder(arrInput.Length);
            for (i = 0; i < arrInput.Length; i++) {
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }
    }

    /// <summary>
    /// One detected keypoint. direction is in radians; magnitude holds the keypoint size and is the
    /// radius used for CIRCLE and CROSS drawing, while scale sets the ARROW length.
    /// </summary>
    public class Feature {
        public PointF location = new PointF();
        public double scale = 0;
        public double direction = 0;
        public Point position = new Point();
        public float[] descriptor = null;
        public double magnitude = 0;

        public Feature() { }
        /// <summary>
        /// Copies a SURF result; position is the sub-pixel location rounded to whole pixels, e.g.
        /// (10.6, 3.2) gives (11, 3).
        /// </summary>
        public Feature(SURFFeature feature) {
            location = feature.Point.pt;
            position = new Point((int)Math.Round(location.X), (int)Math.Round(location.Y));
            magnitude = feature.Point.size;
            descriptor = feature.Descriptor;
            // Degrees to radians, so 360 degrees gives 2 pi and 180 gives pi.
            direction = feature.Point.dir / 180d * Math.PI;
        }

        /// <summary>
        /// Produces one tab-separated record: location, direction, scale, magnitude, then the
        /// descriptor values joined by semicolons; with no descriptor the line ends in a tab. This
        /// is the per-feature line Results.Save writes.
        /// </summary>
        public override string ToString() {
            string output = location.ToString() + "\t"
                + direction.ToString() + "\t"
                + scale.ToString() + "\t"
                + magnitude.ToString() + "\t";
            if (descriptor != null) {
                string strDesc = "";
                foreach (float flt in descriptor) {
                    strDesc += (strDesc != "" ? ";" : "") + flt.ToString();
                }
                output += strDesc;
            }
            return output;
        }

        /// <summary>
        /// Converts back to an Emgu keypoint for descriptor computation, turning radians into
        /// degrees; size and octave are fixed at 1 rather than taken from scale or magnitude.
        /// </summary>
        public Emgu.CV.Structure.MKeyPoint ToMKeyPoint() {
            return new MKeyPoint() {
                Angle = (float)(direction * 180 / Math.PI),
                Point = location,
                Size = 1,
                Octave = 1
            };
        }
    }

    // Options object base
    public class CDetectorOptions : ICloneable {

        object ICloneable.Clone() {
            return Clone();
        }

        /// <summary>
        /// MemberwiseClone copies fields shallowly and keeps the runtime type, so a clone of a
        /// derived options object is still that derived type with its extra fields.
        /// </summary>
        public CDetectorOptions Clone() {
            return (CDetectorOptions)this.MemberwiseClone();
        }

        /// <summary>
        /// Hashes the reflected ToString text, so two options objects with equal public field
        /// values give the same 32-hex-digit MD5 string, which Results uses in file names.
        /// </summary>
        public string GetHash() {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytHash = System.Text.Encoding.UTF8.GetBytes(this.ToString());
            return ByteArr.ByteArrayToString(md5.ComputeHash(bytHash));
        }

        /// <summary>
        /// Lists the public fields of the runtime type as tab-prefixed name:value pairs, so option
        /// fields declared in subclasses are included automatically.
        /// </summary>
        public override string ToString() {
            System.Reflection.FieldInfo[] fis = this.GetType().GetFields();
            string ret = "";
            foreach (var fi in fis) {
                ret += "\t" + fi.Name + ":" + fi.GetValue(this).ToString();
            }
            return ret;
        }
    }

    // class for holding image properties
    public class ImageProperties : ICloneable {

        /// <summary>
        /// imageID is set from the MD5 of the pixel data by GenerateImageId; when previousImageID
        /// is non-empty, Save uses it in the file name instead of imageID.
        /// </summary>
        public string imageID = "";
        public string previousImageID = "";
        public string imageDescription = "";
        public int width = 0;
        public int height = 0;
        public int scale = 0;
        public int noise = 0;
        public int brightness = 0;
        public int contrast = 0;
        public int blur = 0;
        public int rotation = 0;

        object ICloneable.Clone() {
            return Clone();
        }

        public ImageProperties Clone() {
            return (ImageProperties)this.MemberwiseClone();
        }

        public string GetHash() {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] bytHash = System.Text.Encoding.UTF8.GetBytes(this.ToString());
            return ByteArr.ByteArrayToString(md5.ComputeHash(bytHash));
        }

        public override string ToString() {
            System.Reflection.FieldInfo[] fis = this.GetType().GetFields();
            string ret = "";
            foreach (var fi in fis) {
                ret += "\t" + fi.Name + ":" + fi.GetValue(this).ToString();
            }
            return ret;
        }

        /// <summary>
        /// Flattens the pixel array in its enumeration order into one byte array and MD5-hashes it,
        /// so identical pixel bytes always give the same ID. With onlyReturn true the ID is only
        /// returned and imageID keeps its old value.
        /// </summary>
        public string GenerateImageId(Image<Gray, byte> image, bool onlyReturn = false) {
            // md5 hash algorithm is faster than sha256
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // We have to transform image data (byte array) into 1D byte array;
            byte[] data = new byte[image.Data.Length];
            int dc = 0;
            foreach (byte i in image.Data) {
                data[dc++] = i;
            }
            string strOutput = ByteArr.ByteArrayToString(md5.ComputeHash(data));
            if (!onlyReturn) imageID = strOutput;
            return strOutput;
        }
    }

    // class for holding test results
    public class Results {
        // detector which generated results
        public string detectorName;
        // time taken by this detector to generate results
        public double duration;
        /// <summary>
        /// Set by Start and Stop; duration is meaningful only when Start ran before Stop.
        /// </summary>
        DateTime startTime;
        DateTime stopTime;

        // result from detector
        public Feature[] features;
        public CDetectorOptions detectorOptions;
        public ImageProperties imageProps;

        // image processed. It is required to have image 
        public string imageId;

        /// <summary>
        /// Clones the image properties and detector options so later changes to either object do
        /// not alter what this result records. features and imageId are not set here and must be
        /// assigned before Save.
        /// </summary>
        public Results(CDetector detector, ImageProperties imgProperties) {
            imageProps = imgProperties.Clone();
            detectorOptions = detector.options.Clone();
            detectorName = detector.detectorName;
        }

        public void Start() {
            startTime = System.DateTime.Now;
        }
        public void Stop() {
            stopTime = System.DateTime.Now;
            // Elapsed milliseconds divided by 1000, so duration is in seconds, e.g. 1500 ms is
            // stored as 1.5.
            duration = (stopTime - startTime).TotalMilliseconds / 1000;
        }
        public void Save() {
            // formatting
            /*
             * - first line: detector name + run time + feature count
             * - second line: consists of 'IMG' header + image id + image properties
             * - third line: consists of 'OPT' header + image id + options
             * - next line: feature point separated by \t
             */
            string filename = detectorName + ".img."
                + (imageProps.previousImageID != "" ? imageProps.previousImageID : imageProps.imageID)
                + "." + imageProps.GetHash()
                + "." + detectorOptions.GetHash()
                + ".txt";

            // The file goes into a results folder under the application's startup directory, and
            // an existing file of the same name is overwritten, so rerunning one detector with the
            // same image, properties and options replaces the earlier output. Any exception, such
            // as a missing folder or unset features, is caught and reported in a message box
            // instead of propagating.
            try {
                using (System.IO.TextWriter writer = new System.IO.StreamWriter(
                    System.Windows.Forms.Application.StartupPath + "\\results\\" + filename
                    )) {
                    // first writting first two line
                        writer.WriteLine(detectorName + "\t" + duration.ToString() + "\t" + features.Length);
                        writer.WriteLine("IMG:\t" + imageId + "\t{" + imageProps.ToString() + "}");
                        writer.WriteLine("OPT:\t" + imageId + "\t{" + detectorOptions.ToString() + "}");
                        // then writting tested features
                        foreach (var feature in features) {
                            writer.WriteLine(feature.ToString());
                        }
                }
            }
            catch {
                System.Windows.Forms.MessageBox.Show("Error during writting result file", "Error results write", System.Windows.Forms.MessageBoxButtons.OK);
            }
        }
    }

    /// <summary>
    /// Selects how DrawFeatures renders each feature; SQUARE draws nothing.
    /// </summary>
    public enum DrawType {
        DOT = 1,
        CIRCLE = 2,
        ARROW = 3,
        SQUARE = 4,
        CROSS = 5
    }

    /// <summary>
    /// Base for concrete detectors: detectorName, options, ShowOptionsDialog and GetFeatures are
    /// virtual with empty defaults (empty name, null features, DialogResult.None), while drawing,
    /// descriptor generation, Gaussian kernels and image display are shared helpers.
    /// </summary>
    public class CDetector {

        // Descriptor destription
        private CDetectorOptions options_;
        public int lineThickness = 1;
        public int destriptorSubWindow = 4;

        public virtual string detectorName {
            get {
                return "";
            }
        }

        /// <summary>
        /// Subclasses assign this through the protected setter; the Results constructor clones it,
        /// so it must be non-null before a Results is created.
        /// </summary>
        public virtual CDetectorOptions options {
            get {
                return options_;
            }
            protected set {
                options_ = value;
            }
        }

        public virtual System.Windows.Forms.DialogResult ShowOptionsDialog() {
            return System.Windows.Forms.DialogResult.None;
        }

        public virtual Feature[] GetFeatures(Image<Gray, byte> image) {
            return null;
        }

        /// <summary>
        /// Draws every feature onto the colour image in place, using its direction as the unit
        /// vector (cos, sin); a null array draws nothing.
        /// </summary>
        public void DrawFeatures(Image<Bgr, Byte> image, Feature[] features, DrawType drawPointType = DrawType.ARROW) {
            Random r = new Random();
            Bgr featuresColor = new Bgr(60, 255, 255);
            PointF start = new PointF();
            PointF end = new PointF();
            PointF direction = new PointF();

            if (features != null) {
                foreach (var feature in features) {
                    direction.X = (float)Math.Cos(feature.direction);
                    direction.Y = (float)Math.Sin(feature.direction);

                    switch (drawPointType) {
                        case DrawType.CIRCLE:
                            end.X = feature.location.X + direction.X * (float)feature.magnitude;
                            end.Y = feature.location.Y + direction.Y * (float)feature.magnitude;
                            image.Draw(new CircleF(feature.location, (float)feature.magnitude), featuresColor, lineThickness);
                            image.Draw(new LineSegment2DF(feature.location, end), featuresColor, lineThickness);
                            break;
                        // Two segments crossing at the location, each 2 × magnitude long: one
                        // along the direction and one turned 90 degrees by swapping the vector's
                        // components.
                        case DrawType.CROSS:
                            start.X = feature.location.X + direction.X * (float)feature.magnitude;
                            start.Y = feature.location.Y + direction.Y * (float)feature.magnitude;
                            end.X = feature.location.X - direction.X * (float)feature.magnitude;
                            end.Y = feature.location.Y - direction.Y * (float)feature.magnitude;
                            image.Draw(new LineSegment2DF(start, end), featuresColor, lineThickness);
                            start.X = feature.location.X + direction.Y * (float)feature.magnitude;
                            start.Y = feature.location.Y - direction.X * (float)feature.magnitude;
                            end.X = feature.location.X - direction.Y * (float)feature.magnitude;
                            end.Y = feature.location.Y + direction.X * (float)feature.magnitude;
                            image.Draw(new LineSegment2DF(start, end), featuresColor, lineThickness);
                            break;
                        case DrawType.SQUARE:
                            break;
                        // Shaft length comes from scale, not magnitude; the two extra segments run
                        // from points 4 pixels either side of the tip, perpendicular to the shaft,
                        // so the tip ends in an 8-pixel crossbar.
                        case DrawType.ARROW:
                            end.X = feature.location.X + direction.X * (float)feature.scale;
                            end.Y = feature.location.Y + direction.Y * (float)feature.scale;
                            image.Draw(new LineSegment2DF(feature.location, end), featuresColor, lineThickness);
                            image.Draw(new LineSegment2DF(end + new SizeF(direction.Y * 4, -direction.X * 4), end), featuresColor, lineThickness);
                            image.Draw(new LineSegment2DF(end + new SizeF(-direction.Y * 4, direction.X * 4), end), featuresColor, lineThickness);
                            break;
                        // Fixed 5-pixel radius whatever the feature's size.
                        case DrawType.DOT:
                            image.Draw(new CircleF(feature.location, 5), featuresColor, lineThickness);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Computes SURF descriptors at the given feature positions rather than detecting new ones,
        /// with one octave and one layer. Results are copied back index by index, so this relies on
        /// one descriptor per keypoint in the same order; an empty array leaves everything
        /// unchanged.
        /// </summary>
        public void GenerateDestriptors(Feature[] features, Image<Gray, byte> image) {
            if (features.Length > 0) {
                MCvSURFParams surfDefsOptions = new MCvSURFParams();
                surfDefsOptions.nOctaves = 1;
                surfDefsOptions.nOctaveLayers = 1;
                MKeyPoint[] featuresKeypoints = new MKeyPoint[features.Length];
                MKeyPoint[] keypoints = new MKeyPoint[1];
                for (int i = 0; i < features.Length; i++) {
                    featuresKeypoints[i] = features[i].ToMKeyPoint();
                }
                // from Emgu documentation: keypointsMask; 
                // Mask for keypoint vector. So descriptors will only be computed for the non-masked points. Can be null if the mask is not needed
                ImageFeature[] featuresDescriptor = surfDefsOptions.ComputeDescriptors(image, (Image<Gray, byte>)null, featuresKeypoints);
                for (int i = 0; i < features.Length; i++) {
                    features[i].descriptor = featuresDescriptor[i].Descriptor;
                }
            }
        }

        // calculate kernels for gaussian bluring filter
        public ConvolutionKernelF GaussianKernel1D(double sigma) {
            int length = 0;
            float sum = 0f;
            // Width is 2·sigma+1 truncated, at least 3 and made odd so there is a centre tap:
            // sigma 1.5 gives 4, raised to 5 taps at offsets -2..2; sigma 0.5 gives 3.
            length = System.Math.Max(3, (int)(2 * sigma + 1));
            if (length % 2 == 0) length++;

            float[,] kernel = new float[length, 1];
            for (int i = 0; i < length; i++) {
                // Integer division gives the centre index, so offsets are symmetric about zero.
                double g = i - length / 2;
                sum += (kernel[i, 0] = (float)Math.Exp(-g * g / (2 * sigma * sigma)));
            }
            // Dividing by the sum makes the weights add up to 1, so blurring does not change
            // overall brightness.
            for (int i = 0; i < length; i++) {
                kernel[i,0] /= sum;
            }
            return new ConvolutionKernelF(kernel);
        }
        /// <summary>
        /// Same sizing and normalisation as the 1D version, but fills a square kernel from the
        /// squared distance to the centre along both axes; sigma 1.5 gives 5×5.
        /// </summary>
        public ConvolutionKernelF GaussianKernel2D(double sigma) {
            int length = 0;
            float sum = 0f;
            length = System.Math.Max(3, (int)(2 * sigma + 1));
            if (length % 2 == 0) length++;

            float[,] kernel = new float[length, length];
            for (int x = 0; x < length; x++) {
                for (int y = 0; y < length; y++) {
                    double g1 = x - length / 2;
                    double g2 = y - length / 2;
                    sum += (kernel[x, y] = (float)Math.Exp(-(g1 * g1 + g2 * g2) / (2 * sigma * sigma)));
                }
            }
            for (int x = 0; x < length; x++) {
                for (int y = 0; y < length; y++) {
                    kernel[x,y] /= sum;
                }
            }

            return new ConvolutionKernelF(kernel);
        }

        /// <summary>
        /// Each overload opens a non-modal window already showing the image and returns it.
        /// </summary>
        public ImageForm ShowImage(Image<Gray, byte> image, string desc = "") {
            return new ImageForm(image, desc);
        }

        public ImageForm ShowImage(Image<Gray, float> image, string desc = "") {
            return new ImageForm(image, desc);
        }

        public ImageForm ShowImage(Image<Bgr, byte> image, string desc = "") {
            return new ImageForm(image, desc);
        }
    }
}
