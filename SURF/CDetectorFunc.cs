using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace FeatureDetectors
{
    /// <summary>
    /// Speeded up robust features (SURF)
    /// </summary>
    public class CDetectorFunc : CDetector
    {
        /// <summary>
        /// Assigns the name of the detector
        /// </summary>
        public override string detectorName
        {
            get
            {
                // Fixed name reported to the host for this detector.
                return "SURF";
            }
        }

        /// <summary>
        /// creates parameter object
        /// </summary>
        public CDetectorFunc()
        {
            // initialize all SURF variables declared as options
            options = new SURFOptions();
            // create options window, this window must be explicitly opened 
            // in ShowOptionsDialog()
            optDialog = new SURF.OptionsDialog((SURFOptions)options);
        }

        // SURF specific options window
        SURF.OptionsDialog optDialog;

        /// <summary>
        /// shows options window
        /// this window must be explicitly opened 
        /// </summary>
        /// <returns>Dialog Result, always OK</returns>
        public override System.Windows.Forms.DialogResult
            ShowOptionsDialog()
        {
            // open options window (explicitly)
            optDialog.Show();
            // bring options window to front
            optDialog.Activate();
            // The window is non-modal, so this returns before the user changes anything; edits
            // take effect on the next GetFeatures call.
            return System.Windows.Forms.DialogResult.OK;
        }
        /// <summary>
        /// Detects features in an image
        /// </summary>
        /// <param name="image">image to detect features in</param>
        /// <returns>list of features, each a (x,y) pair</returns>
        public override Feature[] GetFeatures(
            Image<Gray, byte> image)
        {
            // create SURF parameter object
            MCvSURFParams param = default(MCvSURFParams);
            // assign detection and algorithm parameters from options
            param.hessianThreshold = ((SURFOptions)options).hessianThreshold;
            // Options are read fresh on every call, so changes made in the open options window
            // apply without recreating the detector.
            param.extended = ((SURFOptions)options).extended;
            param.nOctaves = ((SURFOptions)options).octaves;
            param.nOctaveLayers = ((SURFOptions)options).layers;
            // extract features
            SURFFeature[] raw = image.ExtractSURF(ref param);

            // convert features to standard format
            Feature[] features = new Feature[raw.Length];
            // Output keeps the order and count of raw; an image with no keypoints gives an empty
            // array, not null.
            int i = 0;
            // copy features over to Feature[] array
            foreach (SURFFeature item in raw)
                // call Feature constructor from SURFFeature
                features[i++] = new Feature(item);

            // Each entry holds the Feature built from the SURFFeature at the same index.
            return features;
        }
    }
}
