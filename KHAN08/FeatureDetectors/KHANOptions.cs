using System.ComponentModel;

namespace FeatureDetectors
{
    /// <summary>
    /// Fields are public and carry DefaultValue attributes so the options window can show, edit and
    /// reset them; each DefaultValue must match its initializer.
    /// </summary>
    public class KHANOptions : CDetectorOptions
    {
        [Category("Debug")]
        [DefaultValue(false)]
        [Description("show the smoothed morphological gradient image")]
        public bool showGradientImage = false;

        [Category("Debug")]
        [DefaultValue(false)]
        [Description("show the thinned edges over the image")]
        public bool showEdges = false;

        [Category("Debug")]
        [DefaultValue(false)]
        [Description("show the linked edge segments, each in its own colour")]
        public bool showEdgeSegments = false;

        [Category("Edges")]
        [DefaultValue(5)]
        [Description("thinning window: each edge pixel clears wh/2 pixels on both sides")]
        public int wh = 5;

        [Category("Edges")]
        [DefaultValue(10)]
        [Description("edges with fewer points than this are dropped")]
        public int N = 10;

        [Category("Edges")]
        [DefaultValue(3f)]
        [Description("edge ends closer than this many pixels are joined")]
        public float joinDistance = 3f;

        [Category("Direction")]
        [DefaultValue(3)]
        [Description("half-window of contour points for the direction covariance")]
        public int s = 3;

        [Category("Zero crossings")]
        [DefaultValue(10)]
        [Description("window of contour points in which zero crossings are counted")]
        public int z = 10;

        [Category("Zero crossings")]
        [DefaultValue(0.1f)]
        [Description("a point needs more crossings in its window than this share of the contour's total")]
        public float zeroCroosRatio = 0.1f;

        [Category("Zero crossings")]
        [DefaultValue(10)]
        [Description("window of contour points in which false extrema are dropped")]
        public int zcS = 10;

        [Category("Zero crossings")]
        [DefaultValue(5f)]
        [Description("points closer than this many pixels to the previous one are dropped")]
        public float pixelDistance = 5f;
    }
}
