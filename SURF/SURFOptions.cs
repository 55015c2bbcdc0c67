/*
 * Holds the SURF settings that the detector copies field by field into its SURF parameter object
 * on every feature extraction, so a changed value applies to the next detection.
 */
using System.Drawing.Design;
using System.ComponentModel;

namespace FeatureDetectors
{
    public class SURFOptions :CDetectorOptions
    {
        [Category("SURF")]
        [DefaultValue(500)]
        [Description("hessian threshold above which a feature is detected")]
        public double hessianThreshold = 500;

        /// <summary>
        /// Marked not browsable, yet still passed through as the extended flag on each extraction.
        /// </summary>
        [Browsable(false)]
        [DefaultValue(0)]
        public int extended = 0;

        [Category("SURF")]
        [DefaultValue(3)]
        [Description("number of different octaves (pyramid 'heights')")]
        public int octaves = 3;

        /// <summary>
        /// Layers are counted within each octave.
        /// </summary>
        [Category("SURF")]
        [DefaultValue(4)]
        [Description("number of levels in the middle of each octave")]
        public int layers = 4;
    }
}
