// Stand-in for Emgu CV 2.x: the control that shows an image.
using System.Drawing;
using System.Windows.Forms;

namespace Emgu.CV.UI
{
    /// <summary>
    /// Holds the image by reference and paints it anew at each redraw, so drawing done on the
    /// image later shows; scrolls when the image is larger than the box.
    /// </summary>
    public class ImageBox : ScrollableControl
    {
        IImage image;

        public ImageBox()
        {
            DoubleBuffered = true;
            AutoScroll = true;
        }

        public IImage Image
        {
            get { return image; }
            set
            {
                image = value;
                AutoScrollMinSize = value == null ? Size.Empty : value.Size;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (image != null)
                using (Bitmap bitmap = image.Bitmap)
                    e.Graphics.DrawImage(bitmap, AutoScrollPosition.X, AutoScrollPosition.Y, bitmap.Width, bitmap.Height);
        }
    }
}
